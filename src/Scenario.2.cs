/*
 * Scenario's other part: putting a craft in the universe when none is flown, and logging what the
 * HUD shows of a vehicle.
 */
#nullable enable

using System;
using KSA;

namespace SpatialHud;

internal static partial class Scenario
{
    static void Spawn() => throw new NotImplementedException();

    static void Describe(Vehicle? v) => throw new NotImplementedException();
}
