/*
 * Stores a color as three bytes and builds ImGui's eight-bit color from it with a chosen alpha.
 */
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace SpatialHud;

/// <summary>An eight-bit color, given its alpha when it is drawn.</summary>
internal readonly struct Rgb(byte r, byte g, byte b)
{
    public readonly byte R = r, G = g, B = b;

    /// <summary>
    /// The alpha, from 0 to 1, is scaled, rounded and clamped, so 0.5 becomes 128.
    /// </summary>
    public ImColor8 A(float alpha)
        => new(R, G, B, (byte)Math.Clamp((int)MathF.Round(alpha * 255), 0, 255));

    /// <summary>Takes the RGB of a float color; its alpha is dropped.</summary>
    public static Rgb From(float4 c)
        => new((byte)Math.Clamp((int)(c.X * 255), 0, 255),
               (byte)Math.Clamp((int)(c.Y * 255), 0, 255),
               (byte)Math.Clamp((int)(c.Z * 255), 0, 255));
}
