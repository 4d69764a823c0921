/*
 * Draws the HUD's bottom rim of flight-computer buttons and its four corner panels each frame:
 * clock and warp rate top left, upcoming events top right, g-load and dose tapes bottom left, and
 * the staging strip with stage detail bottom right. Each control registers a Hit in _hits, with an
 * action that queues a game input event or flips a setting. Every corner sets _ts from its own
 * panel scale, draws only when Shown, and opens a Plate; Corners and Crew close the plate and put
 * _ts back to _ts0 in a finally block. Tank, TankFor, Update and IconFor are small helpers that
 * keep per-tank readings and pick staging icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Brutal.GlfwApi;
using Brutal.ImGuiApi;
using KSA;

namespace SpatialHud;

/// <summary>Corner readouts, flight computer controls, and crew management.</summary>
internal sealed partial class Hud
{
    /// <summary>Flight computer controls round the bottom rim: attitude modes, RCS,
    /// burn modes and ALL. They bend along the rim while the row spans no more than
    /// 66 degrees; a wider row is set along one straight line under the centre.</summary>
    private void RimBottom()
    {
        // Radius the row sits on: 4.5% beyond the ring radius _rs, plus 25 px at the current text
        // scale.
        var r = _rs * 1.045f + 25f * _ts;
        var size = 11f * _ts;
        FlightComputer fc = _v.FlightComputer;
        var manual = fc.AttitudeMode == FlightComputerAttitudeMode.Disabled;
        var rate = !manual && _v.IsSet(_v.NavBallData.Frame);
        // Tracking counts only as a real track target the vehicle has set; Disabled and Target are
        // both left out.
        var attitudeTracking = !manual && fc.AttitudeTrackTarget is not FlightComputerAttitudeTrackTarget.Disabled and not FlightComputerAttitudeTrackTarget.Target && _v.IsSet(fc.AttitudeTrackTarget);
        // Keep the last live target so the TARGET row can offer it again once tracking is off.
        if (attitudeTracking) _lastTarget = fc.AttitudeTrackTarget;
        var rcs = fc.RCSMode != FlightComputerRCSMode.Disabled;
        var burn = fc.BurnMode == FlightComputerBurnMode.Automatic;
        // Each row is (caption, highlighted, locked out, hit key, action). An empty caption is a
        // divider that is drawn but never clickable.
        var rows = new List<(string, bool, bool, string, Action?)>
                { ("MANUAL", manual, false, "ctl:MANUAL", () => Send(FlightComputerAttitudeMode.Disabled, false)),
                  ("RATE", rate, _v.IsFlightComputerDisabled(_v.NavBallData.Frame), "ctl:RATE",
                    () => Send(_v.NavBallData.Frame, false)),
                  // The remembered track target stands in while tracking is off, so the
                  // row always offers to turn a target back on.
                  (ShortOf(_lastTarget), attitudeTracking, _v.IsFlightComputerDisabled(_lastTarget), "ctl:TARGET",
                    () => Send(_lastTarget, false)),
                  ("", false, false, "", null),
                  ("RCS", rcs, false, "ctl:RCS", () => Send(FlightComputerRCSMode.Disabled, true)) };
        // The AUTO BURN and WARP rows appear only while the flight computer holds a burn, so the
        // row count varies from frame to frame.
        if (fc.Burn != null) rows.Add(("AUTO BURN", burn, _v.IsFlightComputerDisabled(FlightComputerBurnMode.Automatic), "ctl:AUTO",
                () => Send(FlightComputerBurnMode.Automatic, true)));
        if (fc.Burn != null)
        {
            Enum warp = FlightComputerAction.WarpToBurn;
            rows.Add(("WARP", _v.IsSet(warp), _v.IsFlightComputerDisabled(warp), "ctl:WARP", () => Send(warp, true)));
        }
        rows.Add(("", false, false, "", null));
        // Opening the ALL menu also closes the settings panel, so the two never show at once;
        // closing it leaves settings as they are.
        rows.Add(("ALL", MenuOpen, false, "ctl:ALL", () => { MenuOpen = !MenuOpen; if (MenuOpen) SettingsOpen = false; }));

        // Angular gap between rows: 9 px at this radius turned into radians, but never below the
        // fixed floor, so the rows stay apart on a very large rim.
        var clear = MathF.Max(2.4f * Deg, 9f * _ts / r);
        // Starting at minus one gap means n rows add up to n spans and n-1 gaps.
        var extent = -clear;
        var spans = new float[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            // A divider takes the fixed Deg span; a caption takes the angle its bent text covers
            // at radius r.
            spans[i] = rows[i].Item1.Length == 0 ? Deg : _p.BentSpan(rows[i].Item1, r, size, 1.2f);
            extent += spans[i] + clear;
        }
        // 66 degrees is the limit; a wider row drops to the straight layout below.
        _bottomStraight = extent > 66 * Deg;
        if (!_bottomStraight)
        {
            // The row is centred on PI/2 and walked toward smaller angles. For example, an extent
            // of 0.8 rad starts at PI/2 + 0.4 and ends at PI/2 - 0.4.
            var a = MathF.PI / 2 + extent / 2;
            for (var i = 0; i < rows.Count; i++)
            {
                var (text, lit, lockout, key, action) = rows[i];
                // Each caption is centred in its own span, half a span past the running edge a.
                var ang = a - spans[i] / 2;
                if (text.Length == 0) _p.Line(OnRim(ang, r - 4 * _ts), OnRim(ang, r + 4 * _ts), Dim, 0.5f, 0f);
                else
                {
                    _p.BentText(_c, r, ang, text, lit ? Ink : Dim, lockout ? 0.35f : 1f, size, true, 1.2f);
                    // The highlight arc runs just outside the text and spans the row's whole
                    // angle, from a - span to a.
                    if (lit) _p.Arc(_c, r + 11 * _ts, a - spans[i], a, Ink, 1f);
                    if (!lockout && action != null)
                    {
                        var at = OnRim(ang, r);
                        // Half the hit width is half the arc length (span times r) plus 3 px. For
                        // example, a span of 0.1 rad at r = 300 gives 18 px.
                        var half = spans[i] * r * 0.5f + 3;
                        _hits.Add(new Hit(key, at - new Vector2(half, 12 * _ts), at + new Vector2(half, 12 * _ts), action));
                    }
                }
                // Step past this row and one gap, ready for the next row's leading edge.
                a -= spans[i] + clear;
            }
        }
        else
        {
            // One straight line under the centre, the row centred on it.
            var width = -14f * _ts;
            // Width starts at minus one gap so the trailing gap is dropped; a divider counts as 1
            // px, matching how far x moves for it below.
            foreach (var (text, _, _, _, _) in rows) width += (text.Length == 0 ? 1f : _p.TextWidth(text, size)) + 14f * _ts;
            var x = _c.X - width / 2;
            // The straight row sits just under the rim's lowest point, one pixel lower than the
            // bent row's radius.
            var y = _c.Y + _rs * 1.045f + 26f * _ts;
            foreach (var (text, lit, lockout, key, action) in rows)
            {
                if (text.Length == 0) { _p.Line(new(x, y - 5 * _ts), new(x, y + 5 * _ts), Dim, 0.5f, 0f); x += 1 + 14f * _ts; continue; }
                var w = _p.Text(new(x, y), text, lit ? Ink : Dim, lockout ? 0.35f : 1f, size, 0f);
                if (lit) _p.Line(new(x, y + 11 * _ts), new(x + w, y + 11 * _ts), Ink, 1f, 0f);
                if (!lockout && action != null)
                    _hits.Add(new Hit(key, new(x - 4, y - 10 * _ts), new(x + w + 4, y + 11 * _ts), action));
                x += w + 14f * _ts;
            }
        }
    }

    /// <summary>The short label a track target goes under: the caption of its
    /// option in the attitude table, else its enum name in capitals.</summary>
    private static string ShortOf(Enum target)
    {
        // Att is searched group by group; in each option Item3 holds the target value and Item1
        // its caption. The first match wins.
        foreach (var group in Att)
            foreach (var option in group.Item4)
                if (Equals(option.Item3, target)) return option.Item1;
        // A target with no table entry falls back to its enum name in capitals.
        return target.ToString().ToUpperInvariant();
    }

    /// <summary>Controls-bus corner readouts + timeline, with their measured
    /// plates behind them.</summary>
    private void Corners()
    {
        // The finally block closes whichever plate is open and restores _ts even if drawing
        // throws, so later panels are not drawn at a stale scale.
        try { CornersBody(); }
        finally { PlateEnd(); _ts = _ts0; }
    }

    /// <summary>
    /// The panels are drawn in the order tl, tr, bl, br. Each one rescales _ts and recomputes the
    /// row step rs before it draws.
    /// </summary>
    private void CornersBody()
    {
        var rs = 21f * _ts;
        var t = Universe.GetElapsedSeconds();
        _ts = _ts0 * Settings.PanelScale("tl");
        rs = 21f * _ts;
        // Alerts is told whether the top-left panel is open even when it is not shown, so the crew
        // box hides with it.
        Alerts.CrewHidden = !Open("tl");
        if (Shown("tl"))
        {
            Plate("tl");
            var missionTime = !Program.DisplayGameTime;
            // Mission time subtracts the vehicle's launch time; universe time uses the raw elapsed
            // time.
            UniverseTime timeOfDay = missionTime ? Universe.GetElapsedTime() - _v.LaunchGameTime : Universe.GetElapsedTime();

            // Each field is reduced modulo its unit so it stays within range. Invariant culture
            // keeps digits and separators fixed across locales.
            var clock = string.Create(CultureInfo.InvariantCulture, $"{(missionTime ? "T+ " : "")}Y{(int) timeOfDay.Years} D{(int)timeOfDay.Days % 365:000} {(int) timeOfDay.Hours % 24:00}:{(int) timeOfDay.Minutes % 60:00}:{(int) timeOfDay.Seconds() % 60:00}");
            var at = _aTL;
            var end = at.X + _p.Text(at, clock, Ink, 1f, 12f * _ts, 0f);
            var min = at - new Vector2(4, 10 * _ts);
            var max = new Vector2(end + 4, at.Y + 10 * _ts);
            // Clicking the clock toggles between mission and universe time for the next frame.
            _hits.Add(new Hit("time:mode", min, max, () => Program.DisplayGameTime = !Program.DisplayGameTime));
            // The tooltip uses the same box as the hit, so it shows exactly where a click would
            // land.
            if (_mouse.X >= min.X && _mouse.X <= max.X && _mouse.Y >= min.Y && _mouse.Y <= max.Y)
                _tip = missionTime ? "CLICK FOR UNIVERSE TIME" : "CLICK FOR MISSION TIME";
            end += 17 * _ts;
            var speed = Universe.GetSimulationSpeed();
            // Any speed more than 0.0001 away from 1x counts as warped or slowed and lights the
            // gauge in Ink.
            var ratio = speed > 1.0001 || speed < 0.9999;
            var r = 5 * _ts;
            var centre = new Vector2(end, at.Y);
            _p.Circle(centre, r, ratio ? Ink : Dim, ratio ? 1f : 0.7f, 0, 0);
            _p.Line(centre, centre + new Vector2(0, -r * 0.62f), ratio ? Ink : Dim, ratio ? 1f : 0.7f, 0);
            _p.Line(centre, centre + new Vector2(r * 0.5f, r * 0.3f), ratio ? Ink : Dim, ratio ? 1f : 0.7f, 0);
            // From 10x up the rate is shown whole with group separators (1000 gives "1,000x");
            // below that it shows up to two decimals (0.5 gives "0.5x").
            var sx = speed >= 10 ? speed.ToString("N0", CultureInfo.InvariantCulture) + "x" : speed.ToString("0.##", CultureInfo.InvariantCulture) + "x";
            end = centre.X + r + 5 * _ts;
            end += _p.Text(new Vector2(end, at.Y), sx, ratio ? Ink : Dim, size: 12f * _ts) + 12 * _ts;
            // A faint divider separates the clock from the crew box only while a crew box exists.
            if (Alerts.CrewBox is not null)
                _p.Line(new Vector2(end, at.Y - 9 * _ts), new Vector2(end, at.Y + 9 * _ts), Ink, 0.25f, 0f);
            // Alerts places the crew box 21 px right of the warp readout, at this panel's scale.
            Alerts.CrewAt = new Vector2(end + 21 * _ts, at.Y);
            Alerts.CrewScale = _ts;
        }

        _ts = _ts0 * Settings.PanelScale("tr");
        rs = 21f * _ts;
        if (Shown("tr"))
        {
            Plate("tr");
            var rx = _aTR.X;
            var ry = _aTR.Y;
            var named = Settings.NamesShown || ForceNames;
            // The NEXT header takes a row only when names are shown and there is at least one
            // event.
            if (named && _events.Count > 0) { _p.Text(new Vector2(rx, ry), "NEXT", Dim, 1f, 10.5f * _ts, 1f); ry += rs; }
            foreach (var e in _events)
            {
                // Seconds until the event; events already passed are skipped and take no row.
                var dur = e.At.Seconds() - t;
                if (dur < 0) continue;
                var x = rx;
                // here marks the event that auto-warp is currently heading for, so its control
                // draws lit.
                var here = Universe.IsAutoWarpActive && Universe.AutoWarpTime == e.At;
                // The event time is copied into a local so each closure captures its own event's
                // time.
                var at = e.At;
                var target = () =>
                {
                    // Clicking the event auto-warp is already heading for sets StopWarp, so the
                    // same control both starts and stops the warp.
                    InputEvents.AutoWarpBuffer.Add(new() { StopWarp = Universe.IsAutoWarpActive && Universe.AutoWarpTime == at, WarpToTime = at });
                };
                // Only events more than a minute out, and not while landed.
                var canWarp = dur > 60 && _v.Props.Situation != Situation.Landed;
                // In named mode the WARP button's width plus 8 px shifts the text left; with no
                // button the shift is only the 8 px.
                if (named) x -= (canWarp ? Button(new(x, ry), "WARP", here, "warp:" + e.Name, target) : 0) + 8 * _ts;
                else
                {
                    if (canWarp)
                    {
                        // A right-pointing triangle stands in for the button, filled while this
                        // event is the warp target.
                        _p.Triangle(new(x - 6 * _ts, ry - 4.5f * _ts), new(x, ry), new(x - 6 * _ts, ry + 4.5f * _ts), here ? Ink : Dim, here ? 1f : 0.7f, here);
                        _hits.Add(new Hit("warp:" + e.Name, new(x - 12 * _ts, ry - 9 * _ts), new(x + 4, ry + 9 * _ts), target));
                    }
                    x -= 14 * _ts;
                }
                // Three right-aligned columns: time to go at x, the value 98 px left of it, and
                // the name 190 px left.
                _p.Text(new Vector2(x, ry), Dur(dur), Ink, 1f, 12f * _ts, 1f);
                _p.Text(new Vector2(x - 98 * _ts, ry), e.Value, Dim, 1f, 12f * _ts, 1f);
                _p.Text(new Vector2(x - 190 * _ts, ry), e.Name, e.Col, 1f, 10.5f * _ts, 1f);
                ry += rs;
            }
        }

        // A filled caret above the rail, its apex on the reading.
        void Caret(float x, float ty) => _p.Triangle(new(x, ty - 3 * _ts), new(x - 3.5f * _ts, ty - 9 * _ts), new(x + 3.5f * _ts, ty - 9 * _ts), Ink, 0.9f, true);

        _ts = _ts0 * Settings.PanelScale("bl");
        rs = 21 * _ts;
        if (Shown("bl"))
        {
            Plate("bl");
            var named = Settings.CrewOpen || ForceNames;
            var left = _aBL.X;
            var bx = left + MeterX * _ts;
            var len = MeterLen * _ts;
            var gUsed = GUsed;
            var struc = _v.StructuralLoad;
            // With neither limit above zero the g tape is not drawn.
            var gMax = GLimit;
            if (gMax > 0 && double.IsFinite(gUsed))
            {
                // The limiter sits at 90% of max, the reading turns to warning at
                // 97%, and the scale runs 8% past max.
                var limiter = 0.90 * gMax;
                var peak = struc.PeakGLoad;
                var top = gMax * 1.08;
                var bar = new Scale { bx = bx, len = len, named = named };
                var scaleTop = new ScaleTop { top = top };
                float EndX(double g) => LinearX(g, ref bar, ref scaleTop);
                // For example, with gMax = 10 the limiter is 9 and the warning starts at 9.7, so a
                // reading of 9.5 is drawn in Nose.
                var mark = gUsed >= gMax * 0.97 ? Warn : gUsed >= limiter ? Nose : Ink;
                var my = _aBL.Y - MeterGY * _ts;
                // One decimal below 10 g, whole numbers from 10 g up.
                var nw = _p.Text(new(left, my), gUsed.ToString(gUsed < 10 ? "F1" : "F0", CultureInfo.InvariantCulture), mark, size: 12f * _ts);
                _p.Text(new(left + nw + 4 * _ts, my), "g", Dim, size: 10.5f * _ts);
                _p.Line(new(bx, my), new(bx + len, my), Dim, 0.6f, 0f);
                // The filled bar is drawn only once the reading passes 0.01 g, so a near-zero
                // reading leaves just the rail.
                if (gUsed > 0.01) _p.Line(new(bx, my), new(EndX(gUsed), my), mark, 1f, 2.2f);
                _p.Line(new(bx, my - 4 * _ts), new(bx, my + 4 * _ts), Dim, 0.8f);
                Tick(EndX(1), my, Dim, 3, "1", "", ref bar, 0f);
                Tick(EndX(limiter), my, Nose, 5, limiter.ToString("F0", CultureInfo.InvariantCulture), "LIMITER", ref bar, -1f);
                Tick(EndX(gMax), my, Warn, 6, gMax.ToString("F0", CultureInfo.InvariantCulture), "MAX", ref bar, 1f);
                // The peak caret shows only after a peak above 0.05 g has been recorded.
                if (peak > 0.05 && double.IsFinite(peak))
                {
                    Caret(EndX(peak), my);
                    if (named) _p.Text(new(left, my + 16 * _ts), "PEAK " + peak.ToString("F1", CultureInfo.InvariantCulture), Dim, size: 9.5f * _ts);
                }
            }
            // Dose-rate tape, laid out like the g tape above.
            if (double.IsFinite(_doseMsvH))
            {
                // Severity bands run below 0.1, below 1, below 10, and 10 or more mSv/h. For
                // example, 0.5 gives band 1 and is drawn in Charge.
                var sev = _doseMsvH < 0.1 ? 0 : _doseMsvH < 1 ? 1 : _doseMsvH < 10 ? 2 : 3;
                var mark = sev switch { 0 => Ink, 1 => Charge, 2 => Nose, _ => Warn };
                var ry = _aBL.Y - MeterRadY * _ts;
                var bar = new Scale { bx = bx, len = len, named = named };
                float DoseX(double d) => LogX(d, ref bar);
                // Fewer decimals as the rate grows: 0.053 shows "0.05", 3.27 shows "3.3" and 42.6
                // shows "43".
                var text = _doseMsvH < 1 ? _doseMsvH.ToString("F2", CultureInfo.InvariantCulture)
                         : _doseMsvH < 10 ? _doseMsvH.ToString("F1", CultureInfo.InvariantCulture) : _doseMsvH.ToString("F0", CultureInfo.InvariantCulture);
                var w = _p.Text(new(left, ry), text, mark, size: 12f * _ts);
                _p.Text(new(left + w + 4 * _ts, ry), "mSv/h", Dim, size: 10.5f * _ts);
                _p.Line(new(bx, ry), new(bx + len, ry), Dim, 0.6f, 0f);
                if (_doseMsvH > 0.01) _p.Line(new(bx, ry), new(DoseX(_doseMsvH), ry), mark, 1f, 2.2f);
                _p.Line(new(bx, ry - 4 * _ts), new(bx, ry + 4 * _ts), Dim, 0.8f);
                Tick(DoseX(0.1), ry, Charge, 5, "0.1", "RAISED", ref bar, 0f);
                Tick(DoseX(1), ry, Nose, 5, "1", "HIGH", ref bar, 0f);
                Tick(DoseX(10), ry, Warn, 6, "10", "SEVERE", ref bar, 0f);
                // The orbit-average caret appears only for a finite average above zero.
                if (double.IsFinite(_orbitDoseMsvH) && _orbitDoseMsvH > 0)
                {
                    Caret(DoseX(_orbitDoseMsvH), ry);
                    if (named) _p.Text(new(left, ry + 16 * _ts), "ORBIT AVG " + DoseRateText(_orbitDoseMsvH), Dim, size: 9.5f * _ts);
                }
            }
        }

        _ts = _ts0 * Settings.PanelScale("br");
        rs = 21f * _ts;

        // STAGING
        if (Shown("br") && _stages.Count > 0)
        {
            Plate("br");
            var named = Settings.StagesOpen || ForceNames;
            var size = 17f * _ts;
            var gap = 2f * _ts;
            // A stage with no icons still takes one slot. For example, 3 icons at scale 1 take
            // 3*17 + 2*2 = 55 px.
            float StageWidth(Stage s) => MathF.Max(1, s.Icons.Count) * size + (MathF.Max(1, s.Icons.Count) - 1) * gap;
            var sep = 15f * _ts;
            // The strip is 260 px at scale, at most 30% of the screen wide.
            var bd = MathF.Min(260 * _ts, _w * 0.3f);
            var panelRight = _aBR.X;
            var mx = panelRight - bd;
            var cy = _aBR.Y - size / 2 - 1;
            // The current stage is the first one not yet activated; when every stage has fired,
            // curAt is Count and no stage is current.
            var curAt = _stages.FindIndex(s => !s.Activated);
            if (curAt < 0) curAt = _stages.Count;
            // Glide the whole strip one slot left when a stage fires, easing in
            // and out.
            const double anim = 0.32;
            // Goes from 1 at _stageAnimAt down to 0 over 0.32 s, then smoothstep eases it. For
            // example, 0.16 s in gives 0.5, which stays 0.5 after easing.
            var anim01 = (float)Math.Clamp(1 - (_clock - _stageAnimAt) / anim, 0, 1);
            anim01 = anim01 * anim01 * (3 - 2 * anim01);
            // The current stage's left edge sits 46 px right of the strip's left edge; stepping
            // back over the earlier stages finds where the first one starts.
            var topX = mx + 46 * _ts;
            for (var k = curAt - 1; k >= 0; k--)
                topX -= StageWidth(_stages[k]) + sep;
            if (curAt > 0)
                topX += anim01 * (StageWidth(_stages[curAt - 1]) + sep);
            Stage? hovered = null;
            for (var i = 0; i < _stages.Count; i++)
            {
                var s = _stages[i];
                var w = StageWidth(s);
                var isCurrent = i == curAt;
                // Spent stages are faint, later ones half bright; every stage fades
                // out as it nears the strip's left edge or the panel's right.
                var opacity = (i < curAt ? 0.25f : isCurrent ? 1f : 0.6f)
                    * MathF.Min(Math.Clamp((topX + w - mx) / (30 * _ts), 0f, 1f),
                                Math.Clamp((panelRight - (topX + w / 2)) / (26 * _ts), 0f, 1f));
                // Stages faded almost to nothing are skipped, but topX still advances below, so
                // the later stages keep their places.
                if (opacity > 0.02f)
                {
                    // A slot with no texture is drawn as a small circle.
                    for (var k = 0; k < Math.Max(1, s.Icons.Count); k++)
                    {
                        var min = new Vector2(topX + k * (size + gap), cy - size / 2);
                        if (k < s.Icons.Count && s.Icons[k] is { } tr) _p.Image(tr, min, min + new Vector2(size, size), isCurrent ? Ink : Dim, opacity);
                        else _p.Circle(min + new Vector2(size, size) / 2, size * 0.22f, isCurrent ? Ink : Dim, opacity, 0f, 0);
                    }
                    // Corner ticks frame the current stage's icons.
                    if (isCurrent)
                    {
                        var cl = new Vector2(topX - 5 * _ts, cy - size / 2 - 5 * _ts);
                        var cr = new Vector2(topX + w + 5 * _ts, cy + size / 2 + 5 * _ts);
                        var cs = 4 * _ts;
                        // Each tuple is a corner of the frame with the signs that point its two
                        // ticks inward.
                        foreach (var (px, py, sx, sy) in new[] { (cl.X, cl.Y, 1, 1), (cr.X, cl.Y, -1, 1), (cl.X, cr.Y, 1, -1), (cr.X, cr.Y, -1, -1) })
                        {
                            _p.Line(new(px + sx * cs, py), new(px, py), Ink, opacity);
                            _p.Line(new(px, py), new(px, py + sy * cs), Ink, opacity);
                        }
                    }
                    if (named) _p.Text(new(topX + w / 2, cy - size / 2 - 14 * _ts), s.Number.ToString(CultureInfo.InvariantCulture), isCurrent ? Ink : Dim, opacity, 10f * _ts, 0.5f);
                    // The hit box includes the separators on its outside, so the
                    // gaps between stages still count as the one you are over —
                    // otherwise the detail under it flickers empty at each seam.
                    if (_mouse.X >= topX - sep / 2 && _mouse.X <= topX + w + sep / 2 && MathF.Abs(_mouse.Y - cy) <= size) hovered = s;
                }
                // Advance past the stage and one separator, whether or not it was drawn.
                topX += w + sep;
            }

            // Staging is queued as a key-release Stage input for this vehicle; the strip and the
            // STAGE button share this action.
            Action stage = () => InputEvents.VehicleInputBuffer.Add(new()
            { Vehicle = _v, Action = InputAction.Stage, KeyAction = GlfwKeyAction.Release });

            var bqr = new Vector2(panelRight, cy - size / 2 - 38 * _ts);
            // The strip and the STAGE button are clickable only while a stage is left to fire.
            if (curAt < _stages.Count)
            {
                _hits.Add(new Hit("stage:strip", new(mx, cy - size), new(panelRight, cy + size), stage));
                if (named)
                {
                    var bW = Button(bqr, "STAGE", true, "stage:fire", stage);
                    _p.Text(bqr + new Vector2(-bW - 8 * _ts, 0), "SEQUENCE", Dim, 1f, 10.5f * _ts, 1f);
                }
            }

            if (named)
            {
                // The stage under the cursor, or the current one. A finished vehicle
                // has no current stage, so then it reads the last one.
                var s = hovered ?? (curAt < _stages.Count ? _stages[curAt] : _stages[^1]);
                StageDetail(s, panelRight, bqr.Y - 26 * _ts);
            }
        }
    }

    /// <summary>The stage under the cursor, or the current one: its engines' readable
    /// fields and its delta-v share, with the stock staging editor's ATM/VAC toggle.</summary>
    private void StageDetail(Stage s, float xr, float y)
    {
        // The detail is stacked upward from y: EDIT/RES buttons, then total dV, then this stage's
        // ISP/TWR/dV, then its environment toggle and number.
        var parts = _v.Parts;
        var seqs = parts.SequenceList.Sequences;
        var perfs = parts.PerformanceSequences.PerformanceSequences;
        // s.Index is trusted only if that sequence carries the same number; otherwise a linear
        // search by number runs, and seqIdx stays -1 if none matches.
        var seqIdx = s.Index < seqs.Length && seqs[s.Index].Number == s.Number ? s.Index : -1;
        for (var k = 0; seqIdx < 0 && k < seqs.Length; k++) if (seqs[k].Number == s.Number) seqIdx = k;
        // The stock staging editor and the resource-groups editor.
        var x = xr;
        x -= Button(new(x, y), "EDIT", StockStaging, "stage:edit", () => StockStaging = !StockStaging) + 6 * _ts;
        Button(new(x, y), "RES", ResourceGroupsPanel.IsOpen, "stage:res", ResourceGroupsPanel.Toggle);
        y -= 24 * _ts;
        var w = _p.Text(new(xr, y), Speed(parts.PerformanceSequences.TotalDeltaV), Ink, 1f, 11.5f * _ts, 1f);
        _p.Text(new(xr - w - 7 * _ts, y), "TOTAL dV", Dim, 1f, 10f * _ts, 1f);
        // With no matching performance entry, only the buttons and total dV are drawn.
        if (seqIdx < 0 || seqIdx >= perfs.Length) return;
        var perf = perfs[seqIdx];
        y -= 18 * _ts;
        x = xr;
        // Each pair draws a right-aligned value, puts its label 4 px left of it, then moves x left
        // by the value width plus 10 px, then 96 px more.
        void Pair(string label, string value) { x -= 10 * _ts + _p.Text(new(x, y), value, Ink, size: 10.5f * _ts); _p.Text(new(x - 4 * _ts, y), label, Dim, size: 10.5f * _ts); x -= 96 * _ts; }
        // ISP and TWR are listed only when above zero; dV is always listed.
        if (perf.Isp > 0) Pair("ISP", perf.Isp.ToString("F0", CultureInfo.InvariantCulture) + " s");
        if (perf.Twr > 0) Pair("TWR", perf.Twr.ToString("F2", CultureInfo.InvariantCulture));
        Pair("dV", Speed(perf.DeltaV));
        y -= 24 * _ts;
        var seq = seqs[seqIdx];
        var atm = seq.Environment == PerformanceEnvironment.Atmospheric;
        // The toggle flips this sequence's environment between atmospheric and vacuum; the button
        // caption shows the current one.
        var eW = Button(new(xr, y), atm ? "ATM" : "VAC", true, "stage:env", () => seq.Environment = atm ? PerformanceEnvironment.Vacuum : PerformanceEnvironment.Atmospheric);
        _p.Text(new(xr - eW - 8 * _ts, y), "STAGE " + s.Number.ToString(CultureInfo.InvariantCulture), Ink, 1f, 10.5f * _ts, 1f);
    }

    /// <summary>Finds or creates the named tank, marks it seen in its colour and
    /// queues it as one of this frame's rows.</summary>
    private Tank TankFor(string name, Rgb col)
    {
        // A new tank starts with NaN mass, so its first reading sets the mass without marking a
        // change.
        if (!_tanks.TryGetValue(name, out var t)) _tanks[name] = t = new() { Name = name, Mass = float.NaN };
        t.Col = col;
        t.Seen = true;
        // Each call adds one row to this frame's list.
        _tankRows.Add(t);
        return t;
    }

    /// <summary>Feeds one tank: a changed reading stamps the card's highlight,
    /// which reads as that reservoir (or its engine) currently in use.</summary>
    private void Update(Tank t, float mass, float frac, string amount)
    {
        // A change must beat 1e-4 or two parts in 100,000 of the previous mass, whichever is
        // larger. For example, at 1000 kg it must beat 0.02.
        if (!float.IsNaN(t.Mass) && MathF.Abs(mass - t.Mass) > MathF.Max(1e-4f, MathF.Abs(t.Mass) * 2e-5f))
            t.ChangedAt = _clock;
        t.Mass = mass;
        t.Frac = frac;
        t.Amount = amount;
    }

    /// <summary>Resolves a slot's engine and the owning part's icon.</summary>
    private static ImTextureRef? IconFor(ISequenced module, Part part)
    {
        // The solid-rocket case comes first, since the plain EngineController arm would otherwise
        // match every engine; a radial decoupler gets the DecoupleV icon.
        TextureReference? icon = module switch
        {
            EngineController ec when ec.Rockets.Any(r => r is SolidRocket) => StagingIcons.SolidEngine,
            EngineController => StagingIcons.LiquidEngine,
            Decoupler => part.Template.HasEditorTag(EditorTag.Radial) ? StagingIcons.DecoupleV : StagingIcons.DecoupleH,
            _ => null,
        };
        // Modules with no staging icon give null.
        return icon?.ImguiTextureRef;
    }

    /// <summary>Crew panel with its own plate; while the panel is closed the crew
    /// list and the seat pick are cleared.</summary>
    private void Crew()
    {
        // Closing the panel drops the crew list and any pending seat pick, so reopening starts
        // fresh.
        if (!Open("bl"))
        {
            _crew.Clear();
            _seatPick = null;
            return;
        }
        _ts = _ts0 * Settings.PanelScale("bl");
        // The panel is measured here instead of calling Plate; the finally block still ends the
        // plate and restores the scale.
        Measure("bl");
        try { CrewBody(); }
        finally { PlateEnd(); _ts = _ts0; }
    }
}
