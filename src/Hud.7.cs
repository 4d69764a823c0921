#nullable enable

namespace SpatialHud;

internal sealed partial class Hud
{
}
