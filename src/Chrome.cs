/*
 * Draws a window's title bar, its controls and hover labels, the square shown for a minimized
 * window, and named icons, all through the Pen passed in, with lengths multiplied by a scale s.
 * Bar is the main path: it lays out icon, title, an optional collapse/expand toggle and four
 * right-hand controls. It first draws the silhouette with BarShape so the rest lands on top, then
 * draws the icon through Icon and each control through Control, and returns their spots. Callers
 * hit-test those spots and hand the same BarSpots and mouse position to Tip for a label. Icons
 * stores every icon as point lists on a 24 by 24 frame, which Icon scales, rotates and tints, and
 * Mini draws one of them on a black square. Shared mutable state is limited to the static Outline
 * switch and the Pen's Under flag, which Icon, Control and Bar each set and then restore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Brutal.Numerics;

namespace SpatialHud;

/// Chrome — the instrument's own skin, drawn by hand into the window's canvas: title bars,
/// their controls, a minimized window's stand-in and a set of stroked icons. Every number is
/// in canvas pixels.
static class Chrome
{
    /// A rectangular hit zone on screen.
    public readonly record struct Spot(Vector2 Min, Vector2 Max)
    {
        /// <summary>
        /// Inclusive on all four edges, so a point exactly on the border between two neighbouring
        /// control spots tests inside both; Tip then takes whichever it checks first.
        /// </summary>
        public bool Has(Vector2 m) => m.X >= Min.X && m.X <= Max.X && m.Y >= Min.Y && m.Y <= Max.Y;
        /// <summary>
        /// Centre of the spot, used as the centre for a control or icon drawn inside it.
        /// </summary>
        public Vector2 Mid => (Min + Max) * 0.5f;
    }

    /// What a window's title bar resolves to on screen.
    public readonly record struct BarSpots(
        Spot Bar, Spot Toggle, Spot Fade, Spot Scale, Spot Minimize, Spot Close, bool HasToggle);

    /// A title bar's height, its darkening share, and the diagonal's thin tail and shoulder.
    public const float BarHeight = 22f;
    public const float BarDarker = 0.23f;
    /// <summary>
    /// BarThin, times s, is the height of the strip left along the bar's bottom between title and
    /// controls; BarShoulder, times s, is the width of each curved step down to it. With s = 1 and
    /// the bottom edge on a whole pixel, the strip ends up 10 pixels high after rounding.
    /// </summary>
    public const float BarThin = 9.6f, BarShoulder = 21.6f;
    /// <summary>
    /// TitleSize is the title's text size, Pitch is both the width of each control's spot and the
    /// spacing between control centres, and CtlSize is the drawn control size, all before
    /// multiplying by s.
    /// </summary>
    const float TitleSize = 9f, Pitch = 18f, CtlSize = 11f;

    public static readonly Rgb Ink = new(255, 255, 255);
    public static readonly Rgb Dim = new(200, 205, 214);
    public static readonly Rgb Blue = new(90, 169, 255);
    public static readonly Rgb Black = new(0, 0, 0);
    public static readonly Rgb Warn = new(255, 93, 77);
    public static readonly Rgb Caution = new(255, 200, 87);
    /// <summary>
    /// Read by BarShape on every call, so switching it off removes the white edge from every bar at
    /// once.
    /// </summary>
    public static bool Outline = true;

    /// How black the bar fills for a window's fill level: steeper than linear, capped short of opaque.
    public static float BarBlack(float level) => MathF.Min(0.92f, MathF.Max(0f, level) * 1.4f);

    /// The title bar's silhouette: the full bar until the diagonal says otherwise, filled black
    /// at the window's level and outlined while Outline is on.
    public static void BarShape(Pen p, Vector2 min, Vector2 max, float a, float b, float s, float level)
    {
        // Fill alpha for the bar: level 0.5 gives 0.7, and any level from about 0.66 upward hits
        // the 0.92 cap.
        float black = BarBlack(level);
        float e = BarShoulder * s;
        // When the gap from a (end of title) to b (start of controls) cannot hold two full
        // shoulders plus 6s of flat strip, each shoulder gets half of what remains after 6s; at s
        // = 1 and b - a = 40 that gives e = 17 instead of 21.6.
        if (b - a < 2 * e + 6 * s) e = (b - a - 6 * s) * 0.5f;
        // The bent outline needs 22 points: 4 outer corners, 2 where the dip leaves the top edge,
        // 2 at the ends of the flat strip and 7 per bend; the plain outline needs 4.
        Span<Vector2> o = stackalloc Vector2[24];
        int n = 0;
        // Shoulders under 6s, for example b - a below 18 at s = 1, drop the dip and leave a full
        // rectangle.
        if (e < 6 * s) // too narrow to bend
        {
            o[n++] = min; o[n++] = new Vector2(max.X, min.Y); o[n++] = max; o[n++] = new Vector2(min.X, max.Y);
            // A fill alpha of about zero, meaning level near 0, skips the fill and leaves only the
            // outline.
            if (black > 0.004f) p.RectFilled(min, max, Black, black, 0f);
        }
        else
        {
            // Rounded so the strip's top edge falls on a whole pixel.
            float foot = MathF.Round(max.Y - BarThin * s);
            // The path runs left to right along the top edge to a, follows the first bend down,
            // crosses the strip, climbs the second bend back to the top at b, continues to the
            // top-right corner, then returns along the bottom.
            o[n++] = min; o[n++] = new Vector2(a, min.Y);
            Bend(o, a, min.Y, a + e, foot);
            o[n++] = new Vector2(a + e, foot); o[n++] = new Vector2(b - e, foot);
            Bend(o, b - e, foot, b, min.Y);
            o[n++] = new Vector2(b, min.Y); o[n++] = new Vector2(max.X, min.Y);
            o[n++] = max; o[n++] = new Vector2(min.X, max.Y);
            // Filling this polygon leaves the area above the strip unfilled, so only title,
            // controls and the thin strip are darkened.
            if (black > 0.004f) p.Fill(o[..n], Black, black);
        }
        // The modulo joins the last point back to the first and closes the outline.
        if (Outline)
            for (int i = 0; i < n; i++) p.Line(o[i], o[(i + 1) % n], Ink, 0.9f, 0f);

        // Appends to o through the captured n; it adds only the 7 interior points at t = 1/8
        // through 7/8, because the caller adds both end points itself.
        void Bend(Span<Vector2> to, float x0, float y0, float x1, float y1)
        {
            // The x handles sit at the midpoint and the y handles at the two ends, so the curve
            // leaves and arrives horizontally as an S-shaped step; at t = 0.5 it passes through
            // the exact midpoint of both ends.
            float mx = (x0 + x1) * 0.5f; // both handles at the midpoint's x
            for (int i = 1; i < 8; i++)
            {
                float t = i / 8f, u = 1 - t;
                to[n++] = new Vector2(u * u * u * x0 + 3 * u * u * t * mx + 3 * u * t * t * mx + t * t * t * x1,
                                      u * u * u * y0 + 3 * u * u * t * y0 + 3 * u * t * t * y1 + t * t * t * y1);
            }
        }
    }

    /// <summary>
    /// Draws the named icon so that its 24-unit frame spans size pixels, rotated by turn in radians
    /// about centre; an unknown id or an alpha of 0.01 or less draws nothing. With size 13, k is
    /// about 0.54, so frame point (24, 12) lands 6.5 pixels right of centre before rotation.
    /// </summary>
    public static void Icon(Pen p, string id, Vector2 centre, float size, Rgb col, float alpha,
        float turn = 0, bool mono = false, bool edged = false)
    {
        if (alpha <= 0.01f || !Icons.TryGetValue(id, out var shapes)) return;
        float k = size / 24f;
        float c = MathF.Cos(turn), s = MathF.Sin(turn);
        // Under takes the edged argument only while this icon is drawn; the caller's value comes
        // back at the end.
        bool saved = p.Under; p.Under = edged;
        Span<Vector2> pts = stackalloc Vector2[128]; // every iconography shape fits within this
        foreach (var sh in shapes)
        {
            // A shape with more than 128 points keeps only its first 128, and an odd trailing
            // number is dropped by the halving.
            int m = Math.Min(sh.P.Length / 2, pts.Length);
            for (int i = 0; i < m; i++)
            {
                // Moves the frame centre (12, 12) to the origin, scales by k and then rotates;
                // with turn = π/2, an offset of (6, 0) becomes (0, 6), straight down on screen.
                float x = (sh.P[2 * i] - 12) * k, y = (sh.P[2 * i + 1] - 12) * k;
                pts[i] = centre + new Vector2(x * c - y * s, x * s + y * c);
            }
            // Shapes with a colour of their own unpack it as 0xRRGGBB, so 0xff7bea gives 255, 123,
            // 234; a negative value, or mono, uses the caller's col instead.
            var sc = mono || sh.Rgb < 0 ? col : new Rgb((byte)(sh.Rgb >> 16), (byte)(sh.Rgb >> 8), (byte)sh.Rgb);
            if (sh.Fill) p.Fill(pts[..m], sc, alpha);
            else
            {
                // Stroke width scales with the icon but never drops below 1 pixel: 1.5 frame units
                // at size 13 gives about 0.81, which is raised to 1.
                float w = MathF.Max(1f, sh.Width * k);
                // Stroked shapes are drawn as open polylines, so a closed outline must repeat its
                // first point in its data, as the surfaces triangle does.
                for (int i = 0; i + 1 < m; i++) p.Line(pts[i], pts[i + 1], sc, alpha, w);
            }
        }
        p.Under = saved;
    }

    /// <summary>
    /// Selects the figure Control draws; Collapse and Expand are the two faces of the title bar's
    /// toggle.
    /// </summary>
    public enum Ctl { Fade, Scale, Minimize, Close, Collapse, Expand }

    /// A control drawn at its own point in the title bar's row, on the canvas.
    public static void Control(Pen p, Ctl kind, Vector2 centre, float size, bool hot, float level = 0.5f, float turn = 0f)
    {
        // T maps an offset on a 24-unit frame centred on the origin, x right and y down before
        // turning, to the canvas; at size 11 the point (8, 0) lands about 3.67 pixels from centre.
        float k = size / 24f, c = MathF.Cos(turn), s = MathF.Sin(turn);
        Vector2 T(float x, float y) => centre + new Vector2(x * c - y * s, x * s + y * c) * k;
        Rgb col = hot ? Ink : Dim;
        // An unlit control uses Dim at 0.9 alpha, and a lit one uses Ink at full alpha; the stroke
        // is 1.5 frame units but at least 1 pixel.
        float alpha = hot ? 1f : 0.9f;
        float w = MathF.Max(1f, 1.5f * k);
        // Controls always draw with Under off; the caller's value is restored after the switch.
        bool saved = p.Under; p.Under = false;
        switch (kind)
        {
            case Ctl.Fade:
                // The opacity dial: a ring filled from the bottom up to the window's level.
                level = Math.Clamp(level, 0f, 1f);
                if (level > 0.02f)
                {
                    // from and to bound the arc below a horizontal chord whose height follows
                    // level, with y pointing down: level 0.5 gives 0 to π, the lower half; level
                    // 0.25 gives π/6 to 5π/6, a chord 4 units below centre, which fills the bottom
                    // quarter of the 16-unit diameter; level 1 gives -π/2 to 3π/2, the whole disc.
                    float from = MathF.Asin(Math.Clamp(1 - 2 * level, -1, 1));
                    float to = MathF.PI - from;
                    // 19 points in 18 equal steps from from to to; the fill joins the last point
                    // back to the first along the chord.
                    Span<Vector2> arc = stackalloc Vector2[19];
                    for (int i = 0; i <= 18; i++)
                    {
                        float a = from + (to - from) * i / 18;
                        arc[i] = T(8 * MathF.Cos(a), 8 * MathF.Sin(a));
                    }
                    p.Fill(arc, col, alpha * 0.85f);
                }
                // The ring is drawn at every level, including when the fill was skipped for levels
                // of 0.02 or less.
                p.Circle(centre, 8 * k, col, alpha, w);
                break;
            case Ctl.Scale:
                // A right triangle growing towards the top right.
                p.Triangle(T(-8, 8), T(8, 8), T(8, -8), Blue, hot ? 1f : 0.85f);
                break;
            case Ctl.Minimize:
                // A single bar in the lower part of the frame.
                p.Line(T(-7, 6.5f), T(7, 6.5f), col, alpha, w);
                break;
            case Ctl.Close:
                p.Line(T(-6, -6), T(6, 6), col, alpha, w);
                p.Line(T(6, -6), T(-6, 6), col, alpha, w);
                break;
            case Ctl.Collapse:
                // Collapse points up and Expand (below) points down; both stay Ink and only change
                // alpha.
                p.Triangle(T(-6.5f, 4.5f), T(0, -4.5f), T(6.5f, 4.5f), Ink, hot ? 1f : 0.85f);
                break;
            case Ctl.Expand:
                p.Triangle(T(-6.5f, -4.5f), T(0, 4.5f), T(6.5f, -4.5f), Ink, hot ? 1f : 0.85f);
                break;
        }
        p.Under = saved;
    }

    /// The narrowest a title bar may take to fit every rung it draws — a window leads its own
    /// minimum width by this unless its content asks for more.
    public static float BarMinWidth(Pen p, string title, bool toggle, float s)
        => 29 * s + p.TextWidth(title, TitleSize * s) + (toggle ? 21 * s : 0) + 10 * s + Pitch * s * 4 + 4 * s;

    /// A window's title bar across a span of canvas: icon, title, a collapse/expand control when
    /// the widget asks for one, then fade, scale, minimize and close counted in from the bar's
    /// right corner. Returns the spots for hit-testing.
    public static BarSpots Bar(Pen p, Vector2 min, float width, float s, string icon, string title,
        bool? expanded, float level, Vector2 mouse, string? held = null)
    {
        // Height rounded to whole pixels; at s = 1.5 the bar is 33 high.
        float h = MathF.Round(BarHeight * s);
        var max = new Vector2(min.X + width, min.Y + h);
        float cy = min.Y + h * 0.5f, half = Pitch * s * 0.5f;
        // Left end of the dip, passed to BarShape as a: the 29s icon column, the title's width, a
        // 5s gap, one Pitch when a toggle is shown, then 2s.
        float tRight = min.X + 29 * s + p.TextWidth(title, TitleSize * s) + 5 * s + (expanded is null ? 0 : Pitch * s) + 2 * s;
        // Right end of the dip, passed as b: the controls take the last 76s (fade's centre is 13 +
        // 3 × 18 = 67s in, and its spot reaches 9s further), plus a 2s margin.
        float ctRight = max.X - 76f * s - 2 * s;
        // The silhouette goes first so the icon, title and controls drawn after it sit above its
        // fill.
        BarShape(p, min, max, tRight, ctRight, s, level);
        bool saved = p.Under;
        // Under is on while the bar's fill alpha is below 0.45, meaning level below about 0.32;
        // Icon and Control set Under themselves, so only the title text here uses this value.
        p.Under = BarBlack(level) < 0.45f;
        // Icon column: a 9s margin, a 13s icon centred 6.5s in, then a 7s gap, so the title starts
        // 29s from the left as tRight assumes.
        float x = min.X + 9 * s;
        Icon(p, icon, new Vector2(x + 6.5f * s, cy), 13f * s, Ink, 1f);
        x += (13f + 7f) * s;
        // The width Text returns moves x past the title, followed by a 5s gap where the toggle
        // begins.
        x += p.Text(new Vector2(x, cy), title, Ink, 0.95f, TitleSize * s) + 5f * s;
        Vector2 halfSize = new Vector2(half, h * 0.5f);
        // A spot one Pitch wide and the full bar height, centred at cx on the bar's middle line.
        Spot At(float cx) => new Spot(new Vector2(cx, cy) - halfSize, new Vector2(cx, cy) + halfSize);
        // With no toggle this stays the default zero spot, and HasToggle false makes Tip ignore
        // it.
        Spot tgl = default;
        if (expanded is { } ex)
        {
            tgl = At(x + 8 * s);
            Control(p, ex ? Ctl.Collapse : Ctl.Expand, tgl.Mid, CtlSize * s, tgl.Has(mouse));
        }
        // Controls are counted in from the right: at s = 1 and max.X = 300, the centres fall at
        // 287 (close), 269 (minimize), 251 (scale) and 233 (fade).
        float right = max.X - 13 * s;
        var close = At(right);
        var minimize = At(right - Pitch * s);
        var scale = At(right - (Pitch * 2) * s);
        var fade = At(right - (Pitch * 3) * s);
        Control(p, Ctl.Close, close.Mid, CtlSize * s, close.Has(mouse));
        Control(p, Ctl.Minimize, minimize.Mid, CtlSize * s, minimize.Has(mouse));
        // While held is "scale" or "fade", that control stays lit wherever the mouse is.
        Control(p, Ctl.Scale, scale.Mid, CtlSize * s, held == "scale" || scale.Has(mouse));
        // Fade receives level so its dial shows the window's current fill.
        Control(p, Ctl.Fade, fade.Mid, CtlSize * s, held == "fade" || fade.Has(mouse), level);
        // Returns Under to the value it had before Bar changed it.
        p.Under = saved;
        return new BarSpots(new Spot(min, max), tgl, fade, scale, minimize, close, expanded is not null);
    }

    /// The label a bar control's spot wants: "CLOSE", "MINIMIZE", "SCALE", "OPACITY nn%" or
    /// "EXPAND"/"COLLAPSE"; null where the mouse is over none of them.
    public static string? Tip(in BarSpots b, Vector2 m, float level, bool? expanded)
        => b.Bar.Has(m) ? b.Close.Has(m) ? "CLOSE" : b.Minimize.Has(m) ? "MINIMIZE" : b.Scale.Has(m) ? "SCALE"
            : b.Fade.Has(m) ? string.Create(CultureInfo.InvariantCulture, $"OPACITY {MathF.Round(level * 100):0}%")
            : b.HasToggle && b.Toggle.Has(m) ? expanded == true ? "COLLAPSE" : "EXPAND" : null : null;

    /// A minimized window's stand-in, drawn (and hit-tested) by its surface at its chosen screen
    /// spot: a black square carrying the widget's icon, tinted by its alert level.
    public static Spot Mini(Pen p, Vector2 min, float s, string icon, int alert, float level, Vector2 mouse)
    {
        // Side rounded to whole pixels; at s = 1.5 the square is 39 across.
        float side = MathF.Round(MiniSide * s);
        var spot = new Spot(min, min + new Vector2(side));
        bool hot = spot.Has(mouse);
        // Fill alpha never drops below 0.55, so the square stays visible even at a low level.
        p.RectFilled(spot.Min, spot.Max, Black, MathF.Max(0.55f, level), 0f);
        // Alert 2 or above tints the icon Warn and alert 1 tints it Caution; any positive alert
        // sets mono, so every part takes the tint, and draws at full alpha. Zero or negative
        // alerts use Ink at 0.85 unless the mouse is over the square.
        Icon(p, icon, spot.Mid, 16f * s,
            alert >= 2 ? Warn : alert == 1 ? Caution : Ink, hot || alert > 0 ? 1f : 0.85f,
            mono: alert > 0);
        // The caller hit-tests the returned spot, which has the same bounds used for drawing.
        return spot;
    }

    /// <summary>
    /// Unscaled side of the minimized square; Mini multiplies it by s.
    /// </summary>
    public const float MiniSide = 26f;

    /// <summary>
    /// P holds flat x, y pairs on the 24 by 24 frame; Rgb is 0xRRGGBB or negative for the caller's
    /// colour; Width is in frame units and ignored for filled shapes.
    /// </summary>
    internal readonly record struct Shape(float[] P, bool Fill, int Rgb, float Width);

    /// The widget icons as stroked or filled polylines on a 24x24 frame; an rgb of -1 takes the
    /// caller's colour.
    internal static readonly Dictionary<string, Shape[]> Icons = new(StringComparer.Ordinal)
    {
        ["fly"] = [new(new[]{ 12f, 2.5f, 12.29f, 2.55f, 12.54f, 2.69f, 12.76f, 2.92f, 12.95f, 3.23f, 13.1f, 3.59f, 13.21f, 4.02f, 13.28f, 4.49f, 13.3f, 5f, 13.3f, 9.3f, 21f, 14.1f, 21f, 16.1f, 13.3f, 13.7f, 13.3f, 18.1f, 15.5f, 19.8f, 15.5f, 21.2f, 12f, 20.3f, 8.5f, 21.2f, 8.5f, 19.8f, 10.7f, 18.1f, 10.7f, 13.7f, 3f, 16.1f, 3f, 14.1f, 10.7f, 9.3f, 10.7f, 5f, 10.72f, 4.49f, 10.79f, 4.02f, 10.9f, 3.59f, 11.05f, 3.23f, 11.24f, 2.92f, 11.46f, 2.69f, 11.71f, 2.55f, 12f, 2.5f }, false, -1, 1.5f)],
        ["autopilot"] = [new(new[] { 12f, 5f, 19f, 12f, 12f, 19f, 5f, 12f, 12f, 5f }, false, 0xff7bea, 1.5f),
            new(new[] { 1.5f, 12f, 3.5f, 12f }, false, -1, 1.5f),
            new(new[] { 20.5f, 12f, 22.5f, 12f }, false, -1, 1.5f),
            new(new[] { 13.3f, 12f, 13.13f, 12.65f, 12.65f, 13.13f, 12f, 13.3f, 11.35f, 13.13f, 10.87f, 12.65f, 10.7f, 12f, 10.87f, 11.35f, 11.35f, 10.87f, 12f, 10.7f, 12.65f, 10.87f, 13.13f, 11.35f }, true, 0xff7bea, 0f)],
        ["surfaces"] = [new(new[]{ 2f, 12f, 2.15f, 10.98f, 2.56f, 10.04f, 3.22f, 9.19f, 4.1f, 8.45f, 5.16f, 7.84f, 6.39f, 7.39f, 7.74f, 7.1f, 9.2f, 7f, 10.18f, 7.05f, 11.11f, 7.18f, 11.97f, 7.41f, 12.76f, 7.72f, 13.49f, 8.12f, 14.14f, 8.6f, 14.71f, 9.16f, 15.2f, 9.8f, 14.2f, 13.7f, 13.19f, 13.87f, 12.14f, 14f, 11.04f, 14.09f, 9.93f, 14.14f, 8.8f, 14.14f, 7.67f, 14.11f, 6.57f, 14.03f, 5.5f, 13.9f, 4.75f, 13.78f, 4.07f, 13.63f, 3.47f, 13.46f, 2.96f, 13.25f, 2.55f, 13.01f, 2.25f, 12.72f, 2.06f, 12.39f, 2f, 12f }, false, -1, 1.5f),
            new(new[]{ 17.3f, 10.3f, 22.3f, 16.1f, 16.3f, 14.2f }, true, -1, 0f),
            new(new[]{ 17.3f, 10.3f, 22.3f, 16.1f, 16.3f, 14.2f, 17.3f, 10.3f }, false, -1, 1.5f)],
        ["wheels"] = [new(new[]{ 17f, 16f, 16.91f, 16.92f, 16.66f, 17.81f, 16.25f, 18.63f, 15.7f, 19.37f, 15.01f, 19.99f, 14.23f, 20.48f, 13.37f, 20.81f, 12.46f, 20.98f, 11.54f, 20.98f, 10.63f, 20.81f, 9.77f, 20.48f, 8.99f, 19.99f, 8.3f, 19.37f, 7.75f, 18.63f, 7.34f, 17.81f, 7.09f, 16.92f, 7f, 16f, 7.09f, 15.08f, 7.34f, 14.19f, 7.75f, 13.37f, 8.3f, 12.63f, 8.99f, 12.01f, 9.77f, 11.52f, 10.63f, 11.19f, 11.54f, 11.02f, 12.46f, 11.02f, 13.37f, 11.19f, 14.23f, 11.52f, 15.01f, 12.01f, 15.7f, 12.63f, 16.25f, 13.37f, 16.66f, 14.19f, 16.91f, 15.08f, 17f, 16f }, false, -1, 1.5f),
            new(new[]{ 12f, 11f, 12f, 3.5f }, false, -1, 1.5f),
            new(new[]{ 7.5f, 3.5f, 16.5f, 3.5f }, false, -1, 1.5f),
            new(new[]{ 13f, 16f, 12.87f, 16.5f, 12.5f, 16.87f, 12f, 17f, 11.5f, 16.87f, 11.13f, 16.5f, 11f, 16f, 11.13f, 15.5f, 11.5f, 15.13f, 12f, 15f, 12.5f, 15.13f, 12.87f, 15.5f }, true, -1, 0f)],
        ["jets"] = [new(new[]{ 8.5f, 3.5f, 15.5f, 3.5f, 18.5f, 12.5f, 5.5f, 12.5f, 8.5f, 3.5f }, false, -1, 1.5f),
            new(new[]{ 9f, 15.5f, 9f, 19f }, false, 0xff8a3c, 1.5f),
            new(new[]{ 12f, 15.5f, 12f, 21f }, false, 0xff8a3c, 1.5f),
            new(new[]{ 15f, 15.5f, 15f, 19f }, false, 0xff8a3c, 1.5f)],
        ["navball"] = [new(new[]{ 3f, 12f, 3.2f, 10.13f, 3.78f, 8.34f, 4.72f, 6.71f, 5.98f, 5.31f, 7.5f, 4.21f, 9.22f, 3.44f, 11.06f, 3.05f, 12.94f, 3.05f, 14.78f, 3.44f, 16.5f, 4.21f, 18.02f, 5.31f, 19.28f, 6.71f, 20.22f, 8.34f, 20.8f, 10.13f, 21f, 12f }, true, 0x3cc4ee, 0f),
            new(new[]{ 3f, 12f, 3.2f, 13.87f, 3.78f, 15.66f, 4.72f, 17.29f, 5.98f, 18.69f, 7.5f, 19.79f, 9.22f, 20.56f, 11.06f, 20.95f, 12.94f, 20.95f, 14.78f, 20.56f, 16.5f, 19.79f, 18.02f, 18.69f, 19.28f, 17.29f, 20.22f, 15.66f, 20.8f, 13.87f, 21f, 12f }, true, 0x2eaa52, 0f),
            new(new[]{ 21f, 12f, 20.95f, 12.91f, 20.82f, 13.81f, 20.59f, 14.69f, 20.27f, 15.55f, 19.87f, 16.37f, 19.39f, 17.14f, 18.83f, 17.86f, 18.2f, 18.52f, 17.51f, 19.12f, 16.76f, 19.64f, 15.96f, 20.08f, 15.13f, 20.44f, 14.26f, 20.71f, 13.36f, 20.9f, 12.46f, 20.99f, 11.54f, 20.99f, 10.64f, 20.9f, 9.74f, 20.71f, 8.87f, 20.44f, 8.04f, 20.08f, 7.24f, 19.64f, 6.49f, 19.12f, 5.8f, 18.52f, 5.17f, 17.86f, 4.61f, 17.14f, 4.13f, 16.37f, 3.73f, 15.55f, 3.41f, 14.69f, 3.18f, 13.81f, 3.05f, 12.91f, 3f, 12f, 3.05f, 11.09f, 3.18f, 10.19f, 3.41f, 9.31f, 3.73f, 8.45f, 4.13f, 7.63f, 4.61f, 6.86f, 5.17f, 6.14f, 5.8f, 5.48f, 6.49f, 4.88f, 7.24f, 4.36f, 8.04f, 3.92f, 8.87f, 3.56f, 9.74f, 3.29f, 10.64f, 3.1f, 11.54f, 3.01f, 12.46f, 3.01f, 13.36f, 3.1f, 14.26f, 3.29f, 15.13f, 3.56f, 15.96f, 3.92f, 16.76f, 4.36f, 17.51f, 4.88f, 18.2f, 5.48f, 18.83f, 6.14f, 19.39f, 6.86f, 19.87f, 7.63f, 20.27f, 8.45f, 20.59f, 9.31f, 20.82f, 10.19f, 20.95f, 11.09f, 21f, 12f }, false, -1, 1.5f),
            new(new[]{ 3f, 12f, 21f, 12f }, false, -1, 1.5f),
            new(new[]{ 9.5f, 8f, 14.5f, 8f }, false, -1, 1.5f),
            new(new[]{ 10.5f, 16f, 13.5f, 16f }, false, -1, 1.5f)],
        ["strip"] = [new(new[]{ 2.5f, 13.5f, 21.5f, 13.5f }, false, -1, 1.5f),
            new(new[]{ 9.5f, 11.5f, 9.5f, 15.5f }, false, -1, 1.5f),
            new(new[]{ 14.5f, 11.5f, 14.5f, 15.5f }, false, -1, 1.5f),
            new(new[]{ 5f, 10.5f, 5f, 16.5f }, false, 0x2eaa52, 2f), // green clip
            new(new[]{ 19f, 10.5f, 19f, 16.5f }, false, 0x3cc4ee, 2f), // blue clip
            new(new[]{ 12f, 10f, 9.5f, 5.5f, 14.5f, 5.5f }, true, -1, 0f),
            new(new[]{ 12f, 10f, 9.5f, 5.5f, 14.5f, 5.5f, 12f, 10f }, false, -1, 1.5f)],
        ["time"] = [new(new[]{ 21f, 12f, 20.95f, 12.91f, 20.82f, 13.81f, 20.59f, 14.69f, 20.27f, 15.55f, 19.87f, 16.37f, 19.39f, 17.14f, 18.83f, 17.86f, 18.2f, 18.52f, 17.51f, 19.12f, 16.76f, 19.64f, 15.96f, 20.08f, 15.13f, 20.44f, 14.26f, 20.71f, 13.36f, 20.9f, 12.46f, 20.99f, 11.54f, 20.99f, 10.64f, 20.9f, 9.74f, 20.71f, 8.87f, 20.44f, 8.04f, 20.08f, 7.24f, 19.64f, 6.49f, 19.12f, 5.8f, 18.52f, 5.17f, 17.86f, 4.61f, 17.14f, 4.13f, 16.37f, 3.73f, 15.55f, 3.41f, 14.69f, 3.18f, 13.81f, 3.05f, 12.91f, 3f, 12f, 3.05f, 11.09f, 3.18f, 10.19f, 3.41f, 9.31f, 3.73f, 8.45f, 4.13f, 7.63f, 4.61f, 6.86f, 5.17f, 6.14f, 5.8f, 5.48f, 6.49f, 4.88f, 7.24f, 4.36f, 8.04f, 3.92f, 8.87f, 3.56f, 9.74f, 3.29f, 10.64f, 3.1f, 11.54f, 3.01f, 12.46f, 3.01f, 13.36f, 3.1f, 14.26f, 3.29f, 15.13f, 3.56f, 15.96f, 3.92f, 16.76f, 4.36f, 17.51f, 4.88f, 18.2f, 5.48f, 18.83f, 6.14f, 19.39f, 6.86f, 19.87f, 7.63f, 20.27f, 8.45f, 20.59f, 9.31f, 20.82f, 10.19f, 20.95f, 11.09f, 21f, 12f }, false, -1, 1.5f),
            new(new[]{ 12f, 6.5f, 12f, 12f, 15.5f, 14.5f }, false, -1, 1.5f)],
        ["crew"] = [new(new[]{ 5f, 4.5f, 8.8f, 7.7f, 9.57f, 7.4f, 10.36f, 7.19f, 11.18f, 7.07f, 12f, 7.03f, 12.82f, 7.07f, 13.64f, 7.19f, 14.43f, 7.4f, 15.2f, 7.7f, 19f, 4.5f, 19f, 13f, 18.85f, 14.46f, 18.39f, 15.85f, 17.66f, 17.11f, 16.68f, 18.2f, 15.5f, 19.06f, 14.16f, 19.66f, 12.73f, 19.96f, 11.27f, 19.96f, 9.84f, 19.66f, 8.5f, 19.06f, 7.32f, 18.2f, 6.34f, 17.11f, 5.61f, 15.85f, 5.15f, 14.46f, 5f, 13f, 5f, 4.5f }, false, -1, 1.5f),
            new(new[]{ 10.4f, 12.8f, 10.27f, 13.3f, 9.9f, 13.67f, 9.4f, 13.8f, 8.9f, 13.67f, 8.53f, 13.3f, 8.4f, 12.8f, 8.53f, 12.3f, 8.9f, 11.93f, 9.4f, 11.8f, 9.9f, 11.93f, 10.27f, 12.3f }, true, -1, 0f),
            new(new[]{ 15.6f, 12.8f, 15.47f, 13.3f, 15.1f, 13.67f, 14.6f, 13.8f, 14.1f, 13.67f, 13.73f, 13.3f, 13.6f, 12.8f, 13.73f, 12.3f, 14.1f, 11.93f, 14.6f, 11.8f, 15.1f, 11.93f, 15.47f, 12.3f }, true, -1, 0f)],
        ["stages"] = [new(new[]{ 12f, 1.3f, 12.67f, 1.83f, 13.26f, 2.39f, 13.76f, 2.96f, 14.19f, 3.56f, 14.53f, 4.18f, 14.8f, 4.83f, 14.99f, 5.5f, 15.1f, 6.2f, 8.9f, 6.2f, 9.01f, 5.5f, 9.2f, 4.83f, 9.47f, 4.18f, 9.81f, 3.56f, 10.24f, 2.96f, 10.74f, 2.39f, 11.33f, 1.83f, 12f, 1.3f }, false, -1, 1.5f),
            new(new[]{ 8.9f, 8.5f, 15.1f, 8.5f, 15.1f, 12.5f, 8.9f, 12.5f, 8.9f, 8.5f }, false, -1, 1.5f),
            new(new[]{ 8.9f, 14.8f, 15.1f, 14.8f, 15.1f, 19.2f, 8.9f, 19.2f, 8.9f, 14.8f }, false, -1, 1.5f),
            new(new[]{ 8.9f, 15.8f, 5.5f, 18.8f, 5.5f, 21.7f, 8.9f, 20.1f }, false, -1, 1.5f),
            new(new[]{ 15.1f, 15.8f, 18.5f, 18.8f, 18.5f, 21.7f, 15.1f, 20.1f }, false, -1, 1.5f),
            new(new[]{ 10.9f, 19.2f, 10f, 22.5f, 14f, 22.5f, 13.1f, 19.2f }, false, -1, 1.5f)],
        ["orbit"] = [new(new[]{ 20.39f, 7.54f, 20.57f, 7.98f, 20.68f, 8.46f, 20.71f, 8.96f, 20.66f, 9.5f, 20.53f, 10.06f, 20.33f, 10.63f, 20.04f, 11.22f, 19.69f, 11.82f, 19.27f, 12.42f, 18.78f, 13.01f, 18.23f, 13.59f, 17.62f, 14.16f, 16.96f, 14.71f, 16.26f, 15.24f, 15.52f, 15.74f, 14.74f, 16.2f, 13.95f, 16.62f, 13.13f, 17f, 12.3f, 17.34f, 11.47f, 17.63f, 10.65f, 17.87f, 9.84f, 18.05f, 9.05f, 18.18f, 8.28f, 18.26f, 7.55f, 18.27f, 6.86f, 18.23f, 6.21f, 18.14f, 5.62f, 17.99f, 5.09f, 17.78f, 4.61f, 17.52f, 4.21f, 17.21f, 3.87f, 16.86f, 3.61f, 16.46f, 3.43f, 16.02f, 3.32f, 15.54f, 3.29f, 15.04f, 3.34f, 14.5f, 3.47f, 13.94f, 3.67f, 13.37f, 3.96f, 12.78f, 4.31f, 12.18f, 4.73f, 11.58f, 5.22f, 10.99f, 5.77f, 10.41f, 6.38f, 9.84f, 7.04f, 9.29f, 7.74f, 8.76f, 8.48f, 8.26f, 9.26f, 7.8f, 10.05f, 7.38f, 10.87f, 7f, 11.7f, 6.66f, 12.53f, 6.37f, 13.35f, 6.13f, 14.16f, 5.95f, 14.95f, 5.82f, 15.72f, 5.74f, 16.45f, 5.73f, 17.14f, 5.77f, 17.79f, 5.86f, 18.38f, 6.01f, 18.91f, 6.22f, 19.39f, 6.48f, 19.79f, 6.79f, 20.13f, 7.14f, 20.39f, 7.54f }, false, -1, 1.5f),
            new(new[]{ 14.3f, 12f, 14.12f, 12.88f, 13.63f, 13.63f, 12.88f, 14.12f, 12f, 14.3f, 11.12f, 14.12f, 10.37f, 13.63f, 9.88f, 12.88f, 9.7f, 12f, 9.88f, 11.12f, 10.37f, 10.37f, 11.12f, 9.88f, 12f, 9.7f, 12.88f, 9.88f, 13.63f, 10.37f, 14.12f, 11.12f }, true, 0x4da3ff, 0f),
            new(new[]{ 21.8f, 7.5f, 21.61f, 8.2f, 21.1f, 8.71f, 20.4f, 8.9f, 19.7f, 8.71f, 19.19f, 8.2f, 19f, 7.5f, 19.19f, 6.8f, 19.7f, 6.29f, 20.4f, 6.1f, 21.1f, 6.29f, 21.61f, 6.8f }, true, -1, 0f)],
        ["info"] = [new(new[]{ 6f, 18.5f, 4.9f, 17.15f, 4.1f, 15.61f, 3.63f, 13.93f, 3.5f, 12.2f, 3.74f, 10.47f, 4.32f, 8.83f, 5.22f, 7.35f, 6.41f, 6.08f, 7.83f, 5.07f, 9.43f, 4.38f, 11.13f, 4.02f, 12.87f, 4.02f, 14.57f, 4.38f, 16.17f, 5.07f, 17.59f, 6.08f, 18.78f, 7.35f, 19.68f, 8.83f, 20.26f, 10.47f, 20.5f, 12.2f, 20.37f, 13.93f, 19.9f, 15.61f, 19.1f, 17.15f, 18f, 18.5f }, false, -1, 1.5f),
            new(new[]{ 12f, 4f, 12f, 6.3f }, false, -1, 1.5f),
            new(new[]{ 3.5f, 12.5f, 5.8f, 12.5f }, false, -1, 1.5f),
            new(new[]{ 18.2f, 12.5f, 20.5f, 12.5f }, false, -1, 1.5f),
            new(new[]{ 12f, 12.5f, 16f, 7.9f }, false, 0xf0b840, 1.5f),
            new(new[]{ 13.3f, 12.5f, 13.13f, 13.15f, 12.65f, 13.63f, 12f, 13.8f, 11.35f, 13.63f, 10.87f, 13.15f, 10.7f, 12.5f, 10.87f, 11.85f, 11.35f, 11.37f, 12f, 11.2f, 12.65f, 11.37f, 13.13f, 11.85f }, true, 0xf0b840, 0f)],
        ["debris"] = [new(new[]{ 21f, 12f, 20.95f, 12.91f, 20.82f, 13.81f, 20.59f, 14.69f, 20.27f, 15.55f, 19.87f, 16.37f, 19.39f, 17.14f, 18.83f, 17.86f, 18.2f, 18.52f, 17.51f, 19.12f, 16.76f, 19.64f, 15.96f, 20.08f, 15.13f, 20.44f, 14.26f, 20.71f, 13.36f, 20.9f, 12.46f, 20.99f, 11.54f, 20.99f, 10.64f, 20.9f, 9.74f, 20.71f, 8.87f, 20.44f, 8.04f, 20.08f, 7.24f, 19.64f, 6.49f, 19.12f, 5.8f, 18.52f, 5.17f, 17.86f, 4.61f, 17.14f, 4.13f, 16.37f, 3.73f, 15.55f, 3.41f, 14.69f, 3.18f, 13.81f, 3.05f, 12.91f, 3f, 12f, 3.05f, 11.09f, 3.18f, 10.19f, 3.41f, 9.31f, 3.73f, 8.45f, 4.13f, 7.63f, 4.61f, 6.86f, 5.17f, 6.14f, 5.8f, 5.48f, 6.49f, 4.88f, 7.24f, 4.36f, 8.04f, 3.92f, 8.87f, 3.56f, 9.74f, 3.29f, 10.64f, 3.1f, 11.54f, 3.01f, 12.46f, 3.01f, 13.36f, 3.1f, 14.26f, 3.29f, 15.13f, 3.56f, 15.96f, 3.92f, 16.76f, 4.36f, 17.51f, 4.88f, 18.2f, 5.48f, 18.83f, 6.14f, 19.39f, 6.86f, 19.87f, 7.63f, 20.27f, 8.45f, 20.59f, 9.31f, 20.82f, 10.19f, 20.95f, 11.09f, 21f, 12f }, false, 0xff5d4d, 1.5f),
            new(new[]{ 5.6f, 18.4f, 18.4f, 5.6f }, false, 0xff5d4d, 1.5f),
            new(new[]{ 7.2f, 8.6f, 9.6f, 7.3f, 10.9f, 9.6f, 8.7f, 11.1f }, true, -1, 0f),
            new(new[]{ 11.9f, 5.6f, 13.8f, 5.9f, 13.6f, 7.8f, 11.7f, 7.6f }, true, -1, 0f),
            new(new[]{ 13.6f, 14.2f, 16.2f, 13.6f, 17.1f, 16.1f, 14.7f, 17.1f }, true, -1, 0f),
            new(new[]{ 9.8f, 16.6f, 11.5f, 16.2f, 12f, 17.9f, 10.3f, 18.4f }, true, -1, 0f)],
        ["rocket"] = [new(new[]{ 12f, 2.7f, 12.76f, 3.35f, 13.41f, 4.02f, 13.95f, 4.71f, 14.37f, 5.44f, 14.7f, 6.2f, 14.93f, 6.99f, 15.06f, 7.82f, 15.1f, 8.7f, 15.1f, 18.1f, 8.9f, 18.1f, 8.9f, 8.7f, 8.94f, 7.82f, 9.08f, 6.99f, 9.3f, 6.2f, 9.62f, 5.44f, 10.05f, 4.71f, 10.59f, 4.02f, 11.24f, 3.35f, 12f, 2.7f }, false, -1, 1.5f),
            new(new[]{ 8.9f, 13.7f, 5.5f, 16.7f, 5.5f, 19.6f, 8.9f, 18f }, false, -1, 1.5f),
            new(new[]{ 15.1f, 13.7f, 18.5f, 16.7f, 18.5f, 19.6f, 15.1f, 18f }, false, -1, 1.5f),
            new(new[]{ 10.9f, 18.1f, 10f, 21.4f, 14f, 21.4f, 13.1f, 18.1f }, false, -1, 1.5f)],
        ["events"] = [new(new[]{ 9.5f, 6.5f, 20.5f, 6.5f }, false, -1, 1.5f),
            new(new[]{ 9.5f, 12f, 20.5f, 12f }, false, -1, 1.5f),
            new(new[]{ 9.5f, 17.5f, 20.5f, 17.5f }, false, -1, 1.5f),
            new(new[]{ 3.5f, 4f, 7f, 6.5f, 3.5f, 9f }, true, -1, 0f),
            new(new[]{ 3.5f, 4f, 7f, 6.5f, 3.5f, 9f, 3.5f, 4f }, false, -1, 1.5f),
            new(new[]{ 4f, 12f, 6f, 12f }, false, -1, 1.5f),
            new(new[]{ 4f, 17.5f, 6f, 17.5f }, false, -1, 1.5f)],
        ["menu"] = [new(new[]{ 4f, 8.5f, 15f, 8.5f, 15f, 17.5f, 4f, 17.5f, 4f, 8.5f }, false, -1, 1.5f),
            new(new[]{ 8f, 8.5f, 8f, 5.5f, 19f, 5.5f, 19f, 14.5f, 15f, 14.5f }, false, -1, 1.5f)],
        ["catapult"] = [new(new[]{ 2f, 20f, 9.5f, 20f, 11.14f, 19.85f, 12.7f, 19.41f, 14.17f, 18.68f, 15.56f, 17.68f, 16.89f, 16.4f, 18.15f, 14.85f, 19.35f, 13.05f, 20.5f, 11f }, false, -1, 1.5f),
            new(new[]{ 14.5f, 10.5f, 21f, 3.5f, 19.4f, 11.1f }, true, -1, 0f),
            new(new[]{ 3f, 16f, 7.5f, 16f }, false, 0xffc857, 1.5f),
            new(new[]{ 5f, 12.5f, 8.5f, 12.5f }, false, 0xffc857, 1.5f)]
    };
}
