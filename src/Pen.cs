/*
 * Draws HUD shapes and text into an ImGui draw list in screen pixels, and tracks a bounding box of
 * everything drawn since the last Begin. Begin must run before any primitive, because it sets the
 * draw list, font and base font size that every call uses and clears the box. Most primitives drop
 * near-invisible alpha and non-finite points, grow the box by a pad that covers their stroke, then
 * issue draw-list calls. Line, Circle and Arc draw a wider dark stroke first when Under is set.
 * Text is stamped five times to fake an outline, and BentText then rotates the vertices it just
 * appended.
 */
using System;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace SpatialHud;

/// <summary>
/// Thin drawing primitives over an ImGui draw list. Coordinates are in screen pixels.
/// Every primitive also grows a bounding box of what has been drawn since the last
/// Begin, which HasBounds, BoundsMin and BoundsMax report.
/// </summary>
internal sealed class Pen
{
    /// <summary>
    /// TextWidth divides by this. Begin replaces it with the current font size, clamped to at least
    /// 1 so the division never hits zero.
    /// </summary>
    public float FontBase = 13f;
    /// <summary>
    /// Stroke width used whenever a width argument is zero or negative.
    /// </summary>
    public float Hair = 1f;
    // UI glyphs read better a touch larger, and BentText spaces them to match.
    public float TextScale = 1.25f;
    /// <summary>
    /// When true, Line, Circle and Arc first draw a Shadow stroke 2 px wider at 55% of the alpha.
    /// </summary>
    public bool Under = true;
    /// <summary>
    /// Assigned by Begin, and every drawing call writes to it.
    /// </summary>
    public ImDrawListPtr Dl;
    public ImFontPtr Font;

    /// <summary>
    /// The box starts inverted so that HasBounds is false until the first Grow, which then sets
    /// both corners from that point.
    /// </summary>
    public Vector2 BoundsMin = new(float.MaxValue);
    public Vector2 BoundsMax = new(float.MinValue);
    /// <summary>
    /// Colour of the dark outline drawn under lines and text, for contrast.
    /// </summary>
    public static readonly Rgb Shadow = new(8, 11, 18);
    // Every Text call lifts its alpha by this factor.
    public const float TextLift = 1.3f;

    /// <summary>Converts to the draw list's vector type.</summary>
    private static float2 F(Vector2 v) => new(v.X, v.Y);

    /// <summary>
    /// This is false right after ResetBounds because min is then greater than max on both axes.
    /// </summary>
    public bool HasBounds => BoundsMax.X >= BoundsMin.X && BoundsMax.Y >= BoundsMin.Y;

    public void ResetBounds()
    {
        BoundsMin = new Vector2(float.MaxValue);
        BoundsMax = new Vector2(float.MinValue);
    }

    /// <summary>
    /// Pads a square around the point. Non-finite points are skipped so they never enter the box.
    /// </summary>
    private void Grow(Vector2 p, float pad = 0f)
    {
        if (!Ok(p)) return;
        BoundsMin = Vector2.Min(BoundsMin, p - new Vector2(pad));
        BoundsMax = Vector2.Max(BoundsMax, p + new Vector2(pad));
    }

    /// <summary>
    /// Samples 13 evenly spaced points from a0 to a1, for example every 7.5 degrees across a
    /// 90-degree arc. Between samples the curve can bulge slightly past these points.
    /// </summary>
    private void GrowArc(Vector2 c, float radius, float a0, float a1, float pad)
    {
        const int Steps = 12;
        for (var i = 0; i <= Steps; i++)
        {
            var a = a0 + (a1 - a0) * i / Steps;
            Grow(c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius, pad);
        }
    }

    /// <summary>
    /// Call once per frame before drawing.
    /// </summary>
    public void Begin(ImDrawListPtr dl)
    {
        ResetBounds();
        Dl = dl;
        Font = ImGui.GetFont();
        // TextWidth scales by the ratio between the requested size and the font's own size.
        FontBase = MathF.Max(1f, ImGui.GetFontSize());
    }

    // -------------------------------------------------------------- lines

    public void Line(Vector2 a, Vector2 b, Rgb col, float alpha, float width = 0f)
    {
        // An alpha at or below 0.01 counts as invisible, and the same cutoff is used throughout.
        if (alpha <= 0.01f || !Ok(a) || !Ok(b)) return;
        var w = width > 0 ? width : Hair;
        // The pad is w + 1, which covers half of the (w + 2)-wide shadow stroke.
        Grow(a, w + 1f);
        Grow(b, w + 1f);

        // Dark hairline under bright ones keeps geometry readable over busy backgrounds.
        if (Under) Dl.AddLine(F(a), F(b), Shadow.A(alpha * 0.55f), w + 2f);
        Dl.AddLine(F(a), F(b), col.A(alpha), w);
    }

    public void Dash(Vector2 a, Vector2 b, Rgb col, float alpha, float on, float off, float width = 0f)
    {
        if (alpha <= 0.01f || !Ok(a) || !Ok(b)) return;
        var len = Vector2.Distance(a, b);
        // Skips spans under half a pixel, which also keeps the division by len away from zero.
        if (len < 0.5f) return;
        var dir = (b - a) / len;
        // The pattern repeats every on + off, and that sum must be positive for the loop to
        // advance. With len 11, on 3 and off 2, the dashes run 0–3, 5–8 and 10–11, the last one
        // clipped to len.
        for (var t = 0f; t < len; t += on + off)
        {
            var e = MathF.Min(len, t + on);
            Line(a + dir * t, a + dir * e, col, alpha, width);
        }
    }

    /// <summary>
    /// When segments is 0, ImGui picks the segment count itself.
    /// </summary>
    public void Circle(Vector2 c, float radius, Rgb col, float alpha, float width = 0f, int segments = 0)
    {
        if (alpha <= 0.01f || !Ok(c)) return;
        var w = width > 0 ? width : Hair;
        Grow(c, radius + w + 1f);
        if (Under) Dl.AddCircle(F(c), radius, Shadow.A(alpha * 0.55f), segments, w + 2f);
        Dl.AddCircle(F(c), radius, col.A(alpha), segments, w);
    }

    /// <summary>
    /// A filled circle with no shadow pass, whatever Under says.
    /// </summary>
    public void Disc(Vector2 c, float radius, Rgb col, float alpha = 1f)
    {
        if (alpha <= 0.01f || !Ok(c)) return;
        Grow(c, radius);
        Dl.AddCircleFilled(F(c), radius, col.A(alpha));
    }

    // --------------------------------------------------- rectangles, triangles

    public void Rect(Vector2 min, Vector2 max, Rgb col, float alpha, float width = 0f)
    {
        // No shadow pass, unlike Line.
        if (alpha <= 0.01f) return;
        Grow(min);
        Grow(max);
        Dl.AddRect(F(min), F(max), col.A(alpha), 0f, ImDrawFlags.None, width > 0 ? width : Hair);
    }

    /// <summary>Rectangle from two corners.</summary>
    public void RectFilled(Vector2 min, Vector2 max, Rgb col, float alpha, float rounding = 0f)
    {
        if (alpha <= 0.01f) return;
        Grow(min);
        Grow(max);
        Dl.AddRectFilled(F(min), F(max), col.A(alpha), rounding);
    }

    /// <summary>
    /// The outline variant uses Hair when width is not positive.
    /// </summary>
    public void Triangle(Vector2 a, Vector2 b, Vector2 c, Rgb col, float alpha, bool filled = true, float width = 0f)
    {
        if (alpha <= 0.01f) return;
        Grow(a);
        Grow(b);
        Grow(c);
        if (filled) Dl.AddTriangleFilled(F(a), F(b), F(c), col.A(alpha));
        else Dl.AddTriangle(F(a), F(b), F(c), col.A(alpha), width > 0 ? width : Hair);
    }

    // ------------------------------------------------------------------- arcs

    /// <summary>Arc stroke between the angles a0 and a1, in radians.</summary>
    public void Arc(Vector2 c, float radius, float a0, float a1, Rgb col, float alpha, float width = 0f)
    {
        // Radii of 0.5 px or less and spans under 1e-4 rad draw nothing.
        if (alpha <= 0.01f || radius <= 0.5f || MathF.Abs(a1 - a0) < 1e-4f) return;
        // Enough steps that a short arc still renders smoothly.
        var segs = Math.Clamp((int)(MathF.Abs(a1 - a0) * radius / 6f), 4, 160);
        var w = width > 0 ? width : Hair;
        GrowArc(c, radius, a0, a1, w + 1f);
        if (Under)
        {
            // Clears any points left in the draw list's shared path so this arc starts fresh.
            Dl.PathClear();
            // The arc is swept from the smaller angle to the larger, so the order of a0 and a1
            // does not matter. A span of π/2 at radius 100 gives 26 segments.
            Dl.PathArcTo(F(c), radius, MathF.Min(a0, a1), MathF.Max(a0, a1), segs);
            Dl.PathStroke(Shadow.A(alpha * 0.55f), ImDrawFlags.None, w + 2f);
        }

        Dl.PathClear();
        Dl.PathArcTo(F(c), radius, MathF.Min(a0, a1), MathF.Max(a0, a1), segs);
        Dl.PathStroke(col.A(alpha), ImDrawFlags.None, w);
    }

    /// <summary>A thick ring sector, used as a gauge band.</summary>
    public void Band(Vector2 c, float radius, float a0, float a1, float thickness, Rgb col, float alpha)
    {
        // The radius must exceed half the thickness plus 1 px, for example more than 6 for
        // thickness 10, so the band's inner edge stays clear of the centre.
        if (alpha <= 0.01f || radius <= thickness * 0.5f + 1 || MathF.Abs(a1 - a0) < 1e-4f) return;
        // Segments are counted along the outer edge. A span of π at radius 50 and thickness 10
        // gives 3.14 × 55 / 5 ≈ 34.
        var segs = Math.Clamp((int)(MathF.Abs(a1 - a0) * (radius + thickness * 0.5f) / 5f), 8, 240);
        // Half the thickness as pad covers both the inner and outer edges of the band.
        GrowArc(c, radius, a0, a1, thickness * 0.5f);
        Dl.PathClear();
        Dl.PathArcTo(F(c), radius, MathF.Min(a0, a1), MathF.Max(a0, a1), segs);
        Dl.PathStroke(col.A(alpha), ImDrawFlags.None, thickness);
    }

    // --------------------------------------------------------------- polygons

    public unsafe void Fill(ReadOnlySpan<Vector2> pts, Rgb col, float alpha)
    {
        if (alpha <= 0.01f || pts.Length < 3) return;
        Span<float2> fp = stackalloc float2[pts.Length];
        for (var i = 0; i < pts.Length; i++)
        {
            // One non-finite point abandons the whole fill before the bounds are touched.
            if (!Ok(pts[i])) return;
            fp[i] = F(pts[i]);
        }

        // Grows the box only after every point has passed, so a rejected polygon leaves the bounds
        // unchanged.
        foreach (var p in pts) Grow(p);
        Dl.AddConcavePolyFilled(fp, col.A(alpha));
    }

    /// <summary>
    /// Draws a closed outline, because the modulo joins the last point back to the first. Each edge
    /// goes through Line, so it gets its own shadow and checks, and an empty span draws nothing.
    /// </summary>
    public void Poly(ReadOnlySpan<Vector2> pts, Rgb col, float alpha, float width = 0f)
    {
        for (var i = 0; i < pts.Length; i++)
            Line(pts[i], pts[(i + 1) % pts.Length], col, alpha, width);
    }

    // ------------------------------------------------------------------ text

    public float TextWidth(string s, float size) =>
        s.Length == 0 ? 0 : ImGui.CalcTextSize(s).X * size * TextScale / FontBase;

    /// <summary>
    /// Draws at [size] logical pixels, scaled by TextScale, with a dark outline.
    /// </summary>
    /// <returns>Width drawn, for laying callouts out.</returns>
    public float Text(Vector2 at, string s, Rgb col, float alpha = 1f, float size = 13f, float align = 0f)
    {
        // Alpha is lifted before the visibility test and capped at 1: 0.5 becomes 0.65 and 0.9
        // becomes 1.
        alpha = MathF.Min(1f, alpha * TextLift);
        if (s.Length == 0 || alpha <= 0.01f || !Ok(at)) return 0f;

        // Width is measured before size is scaled, since TextWidth applies TextScale itself. A 40
        // px measurement at size 13 and FontBase 13 gives 40 × 13 × 1.25 / 13 = 50. The align
        // value shifts the origin left by that fraction of the width, and the text is centred
        // vertically on at.Y.
        var band = TextWidth(s, size);
        size *= TextScale;
        // Pixel-snap the origin, or text sits on a fractional offset and every glyph is soft.
        var origin = new Vector2(MathF.Round(at.X - band * align), MathF.Round(at.Y - size * 0.5f));
        // The extra pixel on each side covers the diagonal halo copies.
        Grow(origin - Vector2.One);
        Grow(origin + new Vector2(band, size) + Vector2.One);

        // Dark outline behind light text. Diagonal offsets only - AddText has no stroke,
        // and four corners read as a halo where four cardinals read as a stamped box.
        var halo = Shadow.A(alpha * 0.85f);
        Dl.AddText(Font, size, F(origin + new Vector2(1, 1)), halo, s);
        Dl.AddText(Font, size, F(origin + new Vector2(-1, 1)), halo, s);
        Dl.AddText(Font, size, F(origin + new Vector2(1, -1)), halo, s);
        Dl.AddText(Font, size, F(origin + new Vector2(-1, -1)), halo, s);
        Dl.AddText(Font, size, F(origin), col.A(alpha), s);
        // This is the scaled glyph width, without the halo pixel.
        return band;
    }

    /// <summary>Angle, in radians, that BentText's string spans on a circle of the given radius.</summary>
    public float BentSpan(string s, float radius, float size, float spacing = 1.2f)
    {
        // Starting at minus spacing gives n glyphs n − 1 gaps. Three 6 px glyphs with spacing 1.2
        // span 20.4 px, or 0.204 rad at radius 100, and an empty string clamps to 0.
        var w = -spacing;
        foreach (var c in s) w += TextWidth(c.ToString(), size) + spacing;
        return MathF.Max(0f, w) / radius;
    }

    /// <summary>
    /// Text laid along an arc, each glyph advanced by its own width so kerns come out
    /// proper rather than monospaced, and each glyph turned to follow the arc.
    /// </summary>
    /// <param name="angle">Angle on the circle, in radians, where the text is centred.</param>
    /// <param name="bottom">True for text along the bottom of the circle, false for the top.</param>
    public void BentText(Vector2 centre, float radius, float angle, string s, Rgb col, float alpha, float size, bool bottom, float spacing = 1.2f)
    {
        if (s.Length == 0 || alpha <= 0.01f) return;

        // With y pointing down, the top of the circle lies at −π/2, where rising angles move
        // right. Bottom text therefore walks angles backwards so it still reads left to right.
        var dir = bottom ? -1f : 1f;
        // Starts half the total span behind the centre angle.
        var a = angle - dir * BentSpan(s, radius, size, spacing) * 0.5f;
        var halo = Shadow.A(alpha * 0.85f);
        var fill = col.A(alpha);

        foreach (var c in s)
        {
            var glyph = c.ToString();
            var w = TextWidth(glyph, size);
            // This is the glyph's centre angle, half its own width past the running angle a.
            var step = a + dir * w * 0.5f / radius;
            var p = centre + new Vector2(MathF.Cos(step), MathF.Sin(step)) * radius;
            // Places an upright box centred on the point on the circle.
            var origin = new Vector2(p.X - w * 0.5f, p.Y - size * TextScale * 0.5f);
            // A generous pad, because the glyph is rotated after its bounds are taken.
            Grow(p, size * TextScale * 0.75f);

            // AddText draws upright only, so the glyph's vertices are turned about
            // its centre afterwards to follow the arc.
            var v0 = Dl.VtxBuffer.Count;
            Dl.AddText(Font, size * TextScale, F(origin + new Vector2(1, 1)), halo, glyph);
            Dl.AddText(Font, size * TextScale, F(origin + new Vector2(-1, 1)), halo, glyph);
            Dl.AddText(Font, size * TextScale, F(origin + new Vector2(1, -1)), halo, glyph);
            Dl.AddText(Font, size * TextScale, F(origin + new Vector2(-1, -1)), halo, glyph);
            Dl.AddText(Font, size * TextScale, F(origin), fill, glyph);
            // Turns the glyph to the tangent. For top text at −π/2 this gives −π/2 + π/2 = 0, so
            // it stays upright, and bottom text at π/2 also gives 0.
            Rotate(v0, Dl.VtxBuffer.Count, p, step + dir * MathF.PI * 0.5f);

            // Advances by the glyph width plus spacing converted to radians, matching the sum in
            // BentSpan.
            a += dir * (w + spacing) / radius;
        }
    }

    /// <summary>
    /// Rotates the vertices in [first, end) of the draw list's buffer. It has to run before
    /// anything else appends to that buffer.
    /// </summary>
    private void Rotate(int first, int end, Vector2 pivot, float angle)
    {
        if (end <= first) return;
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        var verts = Dl.VtxBuffer.Span;
        // The loop also stops at the buffer's length.
        for (var i = first; i < end && i < verts.Length; i++)
        {
            var x = verts[i].pos.X - pivot.X;
            var y = verts[i].pos.Y - pivot.Y;
            // A standard 2D rotation of the offset about the pivot.
            verts[i].pos = new float2(pivot.X + x * cos - y * sin, pivot.Y + x * sin + y * cos);
        }
    }

    // ---------------------------------------------------------------- images

    public void Image(ImTextureRef tex, Vector2 min, Vector2 max, Rgb col, float alpha)
    {
        // Corners go into the box before drawing, and there is no shadow pass.
        if (alpha <= 0.01f) return;
        Grow(min);
        Grow(max);

        // White keeps the image's own colours; any other colour tints the image.
        Dl.AddImage(tex, F(min), F(max), null, null, col.A(alpha));
    }

    /// <summary>Image cropped to a circle of the given radius.</summary>
    public void ImageRound(ImTextureRef tex, Vector2 centre, float radius)
    {
        // Always opaque and untinted, showing the full texture, with corners rounded by the radius
        // so the image becomes a disc.
        Dl.AddImageRounded(tex, F(centre - new Vector2(radius, radius)),
            F(centre + new Vector2(radius, radius)), new float2(0f, 0f), new float2(1f, 1f), new ImColor8(255, 255, 255, 255), radius, ImDrawFlags.RoundCornersAll);
        Grow(centre, radius);
    }

    // ----------------------------------------------------------------- misc

    private static bool Ok(Vector2 v) => float.IsFinite(v.X) && float.IsFinite(v.Y);
}
