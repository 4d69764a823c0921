/*
 * Replaces two of the game's overlay draws with HUD-styled versions through Harmony prefixes that
 * run only while Active is set and fall back to the game's drawing if they throw. DrawPatch sends
 * each centred alert line to Draw, which returns the text's screen rectangle through the game's
 * out parameters. CrewPatch sends the crew clock to DrawCrew, which collects each vehicle's next
 * crew event, sorts them and draws rows, then lays invisible buttons over the rows for clicks. The
 * row bounds from one frame are kept in static fields and decide whether the list is expanded on
 * the next frame.
 */
using System.Collections.Generic;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;

namespace SpatialHud;

// The game's top-of-screen alerts and its crew clock are drawn in the HUD's
// look while the HUD is on; otherwise the game's own drawing stays.
internal static class Alerts
{
    /// <summary>
    /// Gates both prefixes: when false, the game's own methods run unchanged.
    /// </summary>
    public static bool Active;
    public static float PushDown;
    public static float Floor;
    public static Vector2 CrewAt;
    /// <summary>
    /// A positive CrewScale replaces the viewport-based scale and also makes CrewAt the list's
    /// position.
    /// </summary>
    public static float CrewScale;
    /// <summary>
    /// Null whenever the clock drew no rows this frame; otherwise the union of all row rectangles.
    /// </summary>
    public static (Vector2, Vector2)? CrewBox;
    public static bool CrewHidden;
    /// <summary>
    /// Worst stage seen this frame: 2 if any event has reached AutoThrow, 1 if any is past Clear,
    /// else 0.
    /// </summary>
    public static int CrewLevel;
    /// <summary>
    /// Kept between frames so the next frame can test the mouse against the previous frame's rows.
    /// </summary>
    private static Vector2 _crewMin;
    private static Vector2 _crewMax;

    private static readonly Pen P = new() { Under = true };
    private static readonly Rgb Amber = new(255, 200, 87),
        Ink = new(255, 255, 255), Dim = new(200, 205, 214);

    public static void Patch(Harmony h)
    {
        // The two patches are applied in turn, so a failure in the second leaves the first one in
        // place.
        try
        {
            h.CreateClassProcessor(typeof(DrawPatch)).Patch();
            Log.Info("alerts: the game's top-of-screen alerts are drawn in the HUD's look while it is on");
            h.CreateClassProcessor(typeof(CrewPatch)).Patch();
            Log.Info("alerts: the crew clock is drawn in the HUD's look while it is on");
        }
        catch (System.Exception e)
        {
            Log.Error("alerts: could not take over the alert text, the game's own look stays (" + e.Message + ")");
        }
    }

    // One centered line of text with a hairline on each side.
    private static void Draw(float cursorY, string text, uint colorRgb, float alpha, out float2 pos, out float2 size)
    {
        var vp = ImGui.GetMainViewport();
        // The scale follows viewport height against 1080, clamped: a 1440-high viewport with
        // Settings.Scale 1 gives about 1.33, and 2160 gives 2, which is clamped to 1.7.
        var s = System.Math.Clamp(vp.Size.Y / 1080f, 0.8f, 1.7f) * Settings.Scale;
        P.Begin(ImGui.GetForegroundDrawList(default));
        var tone = Tone(colorRgb);
        var u = text.ToUpperInvariant();
        var width = P.TextWidth(u, 12 * s);

        var px = 12 * s * P.TextScale;
        // PushDown is in unscaled pixels, added after cursorY has been scaled; Floor, a screen y
        // (the HUD's glance line), moves every line down by its depth into the viewport.
        var center = new Vector2(vp.Pos.X + vp.Size.X * 0.5f, vp.Pos.Y + cursorY * s + PushDown + System.MathF.Max(0, Floor - vp.Pos.Y));
        var side = 10 * s;
        var lineLen = 34 * s;
        P.Text(center, u, tone, alpha, 12 * s, 0.5f);
        // Each hairline is 34*s long and starts 10*s clear of the text's edge, at 0.7 of the
        // text's alpha.
        P.Line(center + new Vector2(-width * 0.5f - side - lineLen, 0), center + new Vector2(-width * 0.5f - side, 0),
            tone, alpha * 0.7f, 0);
        P.Line(center + new Vector2(width * 0.5f + side, 0), center + new Vector2(width * 0.5f + side + lineLen, 0),
            tone, alpha * 0.7f, 0);
        // Top-left corner and size of the text box, handed back to the game's caller in place of
        // its own measurement.
        pos = new float2(center.X - width * 0.5f, center.Y - px * 0.5f);
        size = new float2(width, px);
    }

    /// <summary>A crew event's alert level: 2 at AutoThrow, 1 past Clear, else 0.</summary>
    internal static int LevelOf(KSA.CrewEvent ev) => ev.Stage >= KSA.CrewStage.AutoThrow ? 2 :
        ev.Stage != KSA.CrewStage.Clear ? 1 : 0;

    /// <summary>
    /// The crew clock in the HUD's look: each vehicle's next crew event, the
    /// soonest first, then the line back to the return vessel. Hovering an
    /// expanded list shows up to eight events; clicking a line activates its
    /// event or follows the return vessel.
    /// </summary>
    private static void DrawCrew()
    {
        // Reset first so that every early return leaves no stale box, push or level from a
        // previous frame.
        PushDown = 0;
        CrewBox = null;
        CrewLevel = 0;
        if (!KSA.CrewClock.IsShown || !KSA.CrewClock.HasHazards || KSA.Universe.CurrentSystem is not {} system) return;

        Events.Clear();
        foreach (var p in system.All.AsSpan())
            if (p is KSA.Vehicle v && v.NextCrewEvent is {} ev) Events.Add(ev);
        Events.Sort(KSA.CrewCountdown.Comparison);
        foreach (var ev in Events)
            CrewLevel = System.Math.Max(CrewLevel, LevelOf(ev));
        // Hidden or empty clears the saved bounds, so the next shown list starts collapsed.
        // CrewLevel has already been computed, so it is still reported while hidden.
        if (CrewHidden) { _crewMin = _crewMax = Vector2.Zero; return; }
        var back = KSA.CrewClock.FindReturnVessel();
        if (Events.Count == 0 && back == null) { _crewMin = _crewMax = Vector2.Zero; return; }

        var vp = ImGui.GetMainViewport();
        var s = CrewScale > 0 ? CrewScale : System.Math.Clamp(vp.Size.Y / 1080f, 0.8f, 1.7f) * Settings.Scale;
        var mouse = ImGui.GetMousePos();
        var mp = new Vector2(mouse.X, mouse.Y);
        var grace = new Vector2(12 * s, 6 * s);
        // Expansion is tested against last frame's bounds, widened by 12*s on each side and 6*s
        // above and below, and only applies with two or more events.
        var expanded = Events.Count > 1 && mp.X >= _crewMin.X - grace.X && mp.X <= _crewMax.X + grace.X
            && mp.Y >= _crewMin.Y - grace.Y && mp.Y <= _crewMax.Y + grace.Y;
        // Collapsed shows only the soonest event. Expanded shows up to eight, so with 12 events
        // the first 8 are drawn.
        var shown = System.Math.Min(expanded ? 8 : 1, Events.Count);

        P.Begin(ImGui.GetForegroundDrawList(default));
        var lineH = 14 * s;
        // The default x leaves room for the triangle marker drawn 9*s to the left of the text.
        var x = vp.Pos.X + System.MathF.Max(14, 22 * s) + 14 * s;
        var y = vp.Pos.Y + vp.Size.Y * 0.22f;
        if (CrewScale > 0) { x = CrewAt.X; y = CrewAt.Y; }
        var lines = new List<(Vector2 A, Vector2 B, System.Action Click)>();
        for (var i = 0; i < shown; i++)
        {
            var ev = Events[i];
            var text = Line(in ev).ToUpperInvariant();
            var warn = ev.Stage >= KSA.CrewStage.AutoThrow;
            var tone = warn ? Warn : ev.Stage == KSA.CrewStage.Clear ? Dim : Amber;
            var alpha = warn ? 1f : 0.7f;
            var w = P.TextWidth(text, 9.5f * s);
            // When collapsed, a count of the hidden events follows the text: 5 events show the
            // first one and "+4".
            var tail = !expanded && Events.Count > 1 ? $"+{Events.Count - 1}" : "";
            var tw = tail.Length > 0 ? P.TextWidth(tail, 9.5f * s) + 8 * s : 0;
            P.Text(new Vector2(x, y), text, tone, alpha, 9.5f * s);
            if (tail.Length > 0) P.Text(new Vector2(x + w + 8 * s, y), tail, Dim, 0.7f, 9.5f * s);
            var tri = 3.5f * s;
            var triCenter = new Vector2(x - 9 * s, y + 0.5f);
            P.Triangle(triCenter + new Vector2(0, -tri), triCenter + new Vector2(tri, tri * 0.8f),
                triCenter + new Vector2(-tri, tri * 0.8f), tone, alpha);
            var evCopy = ev;
            // The hit rectangle starts 14*s left of the text to cover the triangle, and spans the
            // text plus any tail.
            lines.Add((new Vector2(x - 14 * s, y - lineH * 0.5f), new Vector2(x + w + tw, y + lineH * 0.5f),
                () => KSA.CrewClock.Activate(ref evCopy)));
            y += lineH;
        }
        // The return row is added only for a vessel that is not disposed, below the event rows.
        if (back is { IsDisposed: false })
        {
            var label = "BACK TO " + (back is KSA.KittenEva ? back.Id + " (EVA)" : back.Id).ToUpperInvariant();
            var w = P.TextWidth(label, 9.5f * s);
            P.Text(new Vector2(x + 5 * s, y), label, Ink, 0.85f, 9.5f * s);
            P.Rect(new Vector2(x, y - lineH * 0.45f), new Vector2(x + w + 10 * s, y + lineH * 0.45f), Ink, 0.6f);
            lines.Add((new Vector2(x, y - lineH * 0.5f), new Vector2(x + w + 10 * s, y + lineH * 0.5f),
                () => KSA.Universe.FollowInHoveredViewport(back)));
            y += lineH;
        }
        if (lines.Count == 0) return;

        // The bounding box is the union of every row, seeded from the first row.
        _crewMin = lines[0].A; _crewMax = lines[0].B;
        foreach (var (a, b, _) in lines) { _crewMin = Vector2.Min(_crewMin, a); _crewMax = Vector2.Max(_crewMax, b); }
        CrewBox = (_crewMin, _crewMax);
        PushDown = 0;

        // An invisible window over the rows, one invisible button per row.
        var size = _crewMax - _crewMin;
        ImGui.SetNextWindowPos(new float2(_crewMin.X, _crewMin.Y), ImGuiCond.Always);
        ImGui.SetNextWindowSize(new float2(size.X, size.Y), ImGuiCond.Always);
        ImGui.SetNextWindowViewport(vp.ID);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new float2(0, 0));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0);
        // A minimum size of 1 lets the window shrink exactly to small row boxes. The three pushes
        // are matched by PopStyleVar(3) below.
        ImGui.PushStyleVar(ImGuiStyleVar.WindowMinSize, new float2(1, 1));
        if (ImGui.Begin("##SpatialHudCrewClock", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove
            | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoBackground | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoNav | ImGuiWindowFlags.NoFocusOnAppearing | ImGuiWindowFlags.NoDocking))
        {
            for (var i = 0; i < lines.Count; i++)
            {
                ImGui.SetCursorScreenPos(new float2(lines[i].A.X, lines[i].A.Y));
                var bounds = lines[i].B - lines[i].A;
                ImString id = $"##crew{i}";
                // Each side is held to at least 1, since ImGui's invisible button needs a nonzero
                // size.
                if (ImGui.InvisibleButton(id, new float2(System.MathF.Max(1, bounds.X), System.MathF.Max(1, bounds.Y))))
                    lines[i].Click();
                if (ImGui.IsItemHovered())
                    ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }
        }
        // End is called whether or not Begin returned true, as ImGui requires.
        ImGui.End();
        ImGui.PopStyleVar(3);
    }

    /// <summary>
    /// Reused across frames and cleared at the start of each DrawCrew, so it holds only the current
    /// frame's events.
    /// </summary>
    private static readonly List<KSA.CrewEvent> Events = [];

    private static string Line(in KSA.CrewEvent e)
    {
        // Radiation before the Incapacitate stage gets a fixed phrase, and its hazard title is
        // left out.
        var warn = e.Hazard == KSA.CrewHazard.Radiation && e.Stage < KSA.CrewStage.Incapacitate;
        var text = e.Kitten.Name + (warn ? " gets radiation sickness in " : KSA.CrewCountdown.GetVerb(e.Stage)) + Hud.Dur(e.Remaining.Seconds());
        if (!warn) text += " · " + KSA.CrewCountdown.GetTitle(e.Hazard);
        // A vessel suffix shows "EVA" for a kitten on EVA, else the vessel's Id.
        if (e.Vessel is { } v) text += " · " + (v is KSA.KittenEva ? "EVA" : v.Id);
        return text;
    }

    private static Rgb Tone(uint c)
    {
        // Only the low 24 bits are compared, so alpha does not affect matching against the console
        // colours.
        var rgb = c & 0xFFFFFFu;
        if (rgb == (KSA.ConsoleStyle.PendingU32 & 0xFFFFFFu)) return Amber;
        if (rgb == (KSA.ConsoleStyle.TextPrimaryU32 & 0xFFFFFFu)) return Ink;
        if (rgb == (KSA.ConsoleStyle.TextLabelU32 & 0xFFFFFFu)) return Dim;
        // Any other colour is rebuilt with byte 0 as red, byte 1 as green and byte 2 as blue.
        return new Rgb((byte)(c & 0xFF), (byte)((c >> 8) & 0xFF), (byte)((c >> 16) & 0xFF));
    }

    private static readonly Rgb Warn = new(255, 93, 77);

    [HarmonyPatch(typeof(KSA.Alert), "DrawCenteredAlertText",
        new[] { typeof(float), typeof(System.ReadOnlySpan<char>), typeof(uint), typeof(float), typeof(float2), typeof(float2) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    private static class DrawPatch
    {
        // The game's out parameters arrive here as ref, matching the ArgumentType.Out entries in
        // the attribute.
        private static bool Prefix(float cursorY, System.ReadOnlySpan<char> text, uint colorRgb, float fadeAlpha,
            ref float2 screenPosition, ref float2 textSize)
        {
            if (!Active) return true;
            // Returning false skips the game's method. On an exception the error is logged once
            // and true lets the game draw the line itself.
            try { Draw(cursorY, text.ToString(), colorRgb, fadeAlpha, out screenPosition, out textSize); return false; }
            catch (System.Exception e) { Log.ErrorOnce("alert text", e); return true; }
        }
    }

    [HarmonyPatch(typeof(KSA.CrewClock), "Draw")]
    private static class CrewPatch
    {
        private static bool Prefix()
        {
            // PushDown is cleared on every path where the game draws the clock, so alerts are not
            // shifted by a stale value.
            if (!Active) { PushDown = 0; return true; }
            try { DrawCrew(); return false; }
            catch (System.Exception e) { Log.ErrorOnce("crew clock", e); PushDown = 0; return true; }
        }
    }
}
