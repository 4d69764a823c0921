/*
 * The nav sphere: the belts round the craft, the ball with its grid, markers (in airplane mode the
 * pitch ladder, bank and flight path instead of the orbit's) and nose, and the
 * rim readouts on its left (engine), right (tanks) and top (frame, heading, pitch, altitude and
 * speed), plus Gather, which refreshes the slow lists (tanks, stages, events, dose) four times a
 * second. The small structs here carry what the helpers in Hud.State.cs take by ref.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

internal sealed partial class Hud
{
    /// <summary>What the orbit helpers project through: a dial on screen and the conic on it.</summary>
    struct BallView
    {
        public double mu;
        public Vector2 c2, cb;
        public double3 centre, right, up;
        public float k, dial, dot, s;
        public bool haveSun, names, closed;
        public double3 sun;
        public double radius, air;
        public double3 peri, side;
        public double semiLatus, ecc;
    }

    /// <summary>The on-screen direction (nx, ny) an arc is laid along, and its radius in pixels.</summary>
    struct ArcBasis
    {
        public double nx, ny;
        public float rr;
    }

    /// <summary>How far across the arc's direction a point sits, in ball radii.</summary>
    struct ArcOffset
    {
        public double b;
    }

    /// <summary>A tape: where it starts, how long it is, and whether its ticks carry names.</summary>
    struct Scale
    {
        public float bx, len;
        public bool named;
    }

    /// <summary>The value at a linear tape's end.</summary>
    struct ScaleTop
    {
        public double top;
    }

    /// <summary>A column of value rows with their names right-aligned at xr.</summary>
    struct InfoColumn
    {
        public Vector2 at;
        public float x0, xr, s;
        public bool names;
    }

    /// <summary>A column of rows beside the ball, seen in the frame of the craft's own port.</summary>
    struct SideColumn
    {
        public PortFrame mine;
        public Vector2 at;
        public float x0, xr, s;
        public bool names;
    }

    /// <summary>The slow lists: tanks, stages (a newly fired one starts the strip's glide), events and dose.</summary>
    void Gather()
    {
        _tankRows.Clear();
        foreach (var t in _tanks.Values) t.Seen = false;
        var res = _v.Parts.Resources;
        for (int i = 0; i < res.Count; i++)
            Update(TankFor(res[i].Name, TankColours[i % TankColours.Length]), (float)res[i].Mass,
                res[i].Capacity > 0 ? (float)(res[i].Mass / res[i].Capacity) : 0f, Mass(res[i].Mass));
        foreach (var gone in _tanks.Where(kv => !kv.Value.Seen).Select(kv => kv.Key).ToList()) _tanks.Remove(gone);

        _stages.Clear();
        var seqs = _v.Parts.SequenceList.Sequences;
        for (int i = 0; i < seqs.Length; i++)
        {
            var st = new Stage { Number = seqs[i].Number, Index = i, Activated = seqs[i].Activated };
            foreach (var (module, part) in seqs[i].Slots) st.Icons.Add(IconFor(module, part));
            _stages.Add(st);
        }
        int next = _stages.FindIndex(st => !st.Activated);
        if (_lastNext != int.MinValue && next != _lastNext) _stageAnimAt = _clock;
        _lastNext = next;

        _events.Clear();
        if (_v.FlightComputer.Burn is { } b)
            _events.Add(new("BURN", Speed(b.DeltaV.Length()), Mnv, b.Time));
        if (_v.NextCrewEvent is { } ce)
            _events.Add(new(CrewCountdown.GetTitle(ce.Hazard).ToUpperInvariant(), ce.Kitten.Name, Warn,
                Universe.GetElapsedTime() + ce.Remaining.S));
        _events.Sort((x, y) => x.At.S.CompareTo(y.At.S));

        // The craft's dose rate is its worst-placed kitten's, from Sv/s to mSv/h.
        _doseMsvH = Universe.Rules.Radiation && _crew.Count > 0
            ? _crew.Max(c => c.card.DoseRate / new SievertsPerSecond(1d)) * 3.6e6 : double.NaN;
    }

    /// <summary>The crew panel's alert: this craft's crew event, rated as Alerts rates the crew clock.</summary>
    int CrewAlert() => _v.NextCrewEvent is { } ev ? Alerts.LevelOf(ev) : 0;

    /// <summary>Acceleration in m/s² divided by standard gravity, 9.80665, gives g.</summary>
    double GUsed => _v.FlightComputer.TotalAcceleration / 9.80665;
    /// <summary>The structural limit, or the flight computer's when that is zero or less.</summary>
    double GLimit => _v.StructuralLoad.MaxGLoad > 0 ? _v.StructuralLoad.MaxGLoad : _v.FlightComputer.MaxGLoad;

    /// <summary>
    /// Round the craft: the horizon as a belt BeltDeg wide, sky above and ground below, and the
    /// orbit's plane as a great circle through radial out and the way ahead.
    /// </summary>
    void Belts()
    {
        Measure("nav");
        for (int h = 0; h < 360; h += 5)
        {
            Seg(Nav(h, BeltDeg / 2), Nav(h + 5, BeltDeg / 2), Sky, 0.6f);
            Seg(Nav(h, -BeltDeg / 2), Nav(h + 5, -BeltDeg / 2), Ground, 0.6f);
        }
        var body = _v.Parent;
        var sv = _v.Orbit.StateVectors;
        var n = double3.Cross(sv.PositionCci, sv.VelocityCci);
        if (body == null || n.Length() < 1e-3) return;
        var rout = Double3Ex.Transform(Double3Ex.Normalized(sv.PositionCci), body.GetCci2Cce());
        var ahead = Double3Ex.Transform(Double3Ex.Normalized(double3.Cross(n, sv.PositionCci)), body.GetCci2Cce());
        // Past t = 1 the quarter-turn slerp keeps going round, so t 0..4 is the whole circle.
        for (int k = 0; k < 48; k++)
            Seg(Slerp(rout, ahead, Math.PI / 2, k / 12.0), Slerp(rout, ahead, Math.PI / 2, (k + 1) / 12.0), Pro, 0.45f);
    }

    /// <summary>
    /// The ball: the body's backing, a grid every 30 degrees, the orbit's and target's markers
    /// (each a hit that asks the flight computer to hold it) and the nose.
    /// </summary>
    void Navball()
    {
        Measure("nav");
        Backing();
        for (int h = 0; h < 360; h += 30)
            for (int e = -90; e < 90; e += 10)
                Seg(Nav(h, e), Nav(h, e + 10), h == 0 ? Warn : Dim, 0.35f);
        for (int e = -60; e <= 60; e += 30)
            for (int h = 0; h < 360; h += 10)
                Seg(Nav(h, e), Nav(h + 10, e), e == 0 ? Ink : Dim, e == 0 ? 0.7f : 0.35f);

        // Orbit directions are held round the parent in its inertial frame; the ball draws in
        // the body-fixed one, as Backing does.
        var body = _v.Parent;
        var sv = _v.Orbit.StateVectors;
        if (body != null && sv.VelocityCci.Length() > 1e-3 && sv.PositionCci.Length() > 1)
        {
            double3 Cce(double3 d) => Double3Ex.Transform(Double3Ex.Normalized(d), body.GetCci2Cce());
            var pro = Cce(sv.VelocityCci);
            // An airplane gets its flight path where a rocket gets the orbit's markers.
            if (Settings.Plane)
            {
                var path = Pt(pro, out float pd);
                if (!Hidden(path, pd)) Icon(path, "path", Pro, Fade(pd, 0.3f));
            }
            else
            {
                var rout = Cce(sv.PositionCci);
                var nml = Cce(double3.Cross(sv.PositionCci, sv.VelocityCci));
                _marks.Add(new("pro", pro, Pro, "PROGRADE", FlightComputerAttitudeTrackTarget.ProgradeVelocity, "PRO", "GRADE"));
                _marks.Add(new("ret", -pro, Pro, "RETROGRADE", FlightComputerAttitudeTrackTarget.RetrogradeVelocity, "RETRO", "GRADE"));
                _marks.Add(new("nml", nml, Nml, "NORMAL", FlightComputerAttitudeTrackTarget.Normal, "NOR", "MAL"));
                _marks.Add(new("anml", -nml, Nml, "ANTI-NORMAL", FlightComputerAttitudeTrackTarget.AntiNormal, "ANTI", "NORMAL"));
                _marks.Add(new("rout", rout, Rad, "RADIAL OUT", FlightComputerAttitudeTrackTarget.RadialOut, "RAD", "OUT"));
                _marks.Add(new("rin", -rout, Rad, "RADIAL IN", FlightComputerAttitudeTrackTarget.RadialIn, "RAD", "IN"));
            }
            if (_v.Target is { } t && t.Parent == body)
                _marks.Add(new("tgt", Cce(t.Position - _v.Position), Tgt, "TARGET " + t.Id.ToUpperInvariant(),
                    FlightComputerAttitudeTrackTarget.Target, "TGT", ""));
            if (_v.FlightComputer.Burn is { } b && b.DeltaV.Length() > 1e-3)
                _marks.Add(new("mnv", Cce(b.DeltaV), Mnv, "MANEUVER", FlightComputerAttitudeTrackTarget.ManeuverNodeDirection, "MNV", ""));
        }
        foreach (var m in _marks)
        {
            var at = Pt(m.Dir, out float depth);
            if (Hidden(at, depth)) continue;
            float a = Fade(depth, 0.3f);
            Icon(at, m.Kind, m.Col, a);
            var half = new Vector2(9f, 9f) * _ts;
            var opt = m.Opt;
            _hits.Add(new Hit("mark:" + m.Kind, at - half, at + half, () => Send(opt), null, false));
            if (Near(at))
                _late.Add((at + new Vector2(0, 12f * _ts), 1f, 0.5f, [(m.Name, m.Col, 9f)]));
        }

        if (Settings.Plane) Attitude();
        var nose = Pt(NoseDir, out float nd);
        if (nd < 0.5f)
        {
            _p.Line(nose - new Vector2(12f, 0) * _ts, nose - new Vector2(4f, 0) * _ts, Nose, 1f, 2f);
            _p.Line(nose + new Vector2(4f, 0) * _ts, nose + new Vector2(12f, 0) * _ts, Nose, 1f, 2f);
            _p.Disc(nose, 2.2f * _ts, Nose, 1f);
        }
        if (_navHot) NavBar();
    }

    /// <summary>
    /// The ball's bar while it is hot: the navball glyph on the left wing, close, minimise, scale
    /// and opacity on the right, and the strip between them a handle that moves the ball.
    /// </summary>
    void NavBar()
    {
        float s = _ts0 * NavBarSize;
        float r = _rs * 1.045f + (NavBarClear + NavBarWing * 0.5f) * s;
        float wing = NavBarWingLen * s / r, strip = 2 * NavBarShoulder * s / r;
        // Centred up and to the left of the ball, running clockwise from the left end.
        float a0 = -0.75f * MathF.PI - wing - strip * 0.5f, a1 = a0 + 2 * wing + strip;
        float fill = Chrome.BarBlack(Settings.NavBacking), edge = NavBarWing * 0.5f * s;
        _p.Band(_c, r, a0, a0 + wing, NavBarWing * s, Black, fill);
        _p.Band(_c, r + (NavBarWing - NavBarThin) * 0.5f * s, a0 + wing, a1 - wing, NavBarThin * s, Black, fill);
        _p.Band(_c, r, a1 - wing, a1, NavBarWing * s, Black, fill);
        var lo = new Vector2(float.MaxValue);
        var hi = new Vector2(float.MinValue);
        for (int i = 0; i <= 8; i++)
        {
            float a = a0 + (a1 - a0) * i / 8;
            lo = Vector2.Min(lo, Vector2.Min(OnRim(a, r - edge), OnRim(a, r + edge)));
            hi = Vector2.Max(hi, Vector2.Max(OnRim(a, r - edge), OnRim(a, r + edge)));
        }
        _navBarBox = new Chrome.Spot(lo, hi);
        var mid = OnRim(-0.75f * MathF.PI, r);
        var half = new Vector2(NavBarShoulder, NavBarShoulder) * s;
        _hits.Add(new Hit("btn:move", mid - half, mid + half, () => { }, NavMove, false));
        NavBarControls(d => (OnRim(a0 + d / r, r), a0 + d / r + MathF.PI / 2),
            d => (OnRim(a1 - d / r, r), a1 - d / r + MathF.PI / 2));
    }

    /// <summary>Left of the ball, the engine: the g in use against the limit, and the stage's share of the delta-v.</summary>
    void RimLeft()
    {
        Measure("nav");
        float r = _rs * 1.045f + 8f * _ts;
        const float a0 = MathF.PI * 0.8f, sweep = MathF.PI * 0.4f;
        double g = GUsed, gMax = GLimit;
        double dv = _v.NavBallData.DeltaV, total = _v.Parts.PerformanceSequences.TotalDeltaV;
        Gauge(r, a0, sweep, gMax > 0 ? (float)(g / gMax) : 0f, Nose, true, g > 0.01);
        Ticks(r - 3f * _ts, r + 3f * _ts, a0, sweep, [0.25f, 0.5f, 0.75f, 0.9f], 0.6f);
        Gauge(r + 9f * _ts, a0, sweep, total > 0 ? (float)(dv / total) : 0f, Charge, false, dv > 0);
        var col = new InfoColumn { at = _c - new Vector2(r + 22f * _ts, 0), x0 = -64f * _ts, xr = -68f * _ts, s = _ts, names = Show("left") };
        InfoRow(-8f, g.ToString("F2", CultureInfo.InvariantCulture) + " g", Nose, "ACCEL", ref col);
        InfoRow(10f, Speed(dv), Charge, "STAGE dV", ref col);
    }

    /// <summary>Right of the ball, a gauge and a row per tank; a tank whose mass just changed is lit as in use.</summary>
    void RimRight()
    {
        Measure("nav");
        var col = new InfoColumn { s = _ts, x0 = 0, xr = 132f * _ts, names = Show("right") };
        float r = _rs * 1.045f + 8f * _ts;
        for (int i = 0; i < _tankRows.Count && i < 6; i++)
        {
            var t = _tankRows[i];
            bool on = _clock - t.ChangedAt < 1.0;
            Gauge(r + i * 7f * _ts, MathF.PI * 0.2f, -MathF.PI * 0.4f, t.Frac, t.Col, false, on);
            col.at = _c + new Vector2(r + (22f + 7f * _tankRows.Count) * _ts, (i - (_tankRows.Count - 1) * 0.5f) * 18f * _ts);
            InfoRow(0, t.Amount, on ? Ink : t.Col, t.Name, ref col, 10.5f);
        }
    }

    /// <summary>
    /// Airplane mode on the ball: a pitch ladder across the nose's heading, a rung every 10 degrees
    /// with its angle, and the bank, the roll of the helm's y and z axes against the ball's down,
    /// as a pointer inside the rim.
    /// </summary>
    void Attitude()
    {
        var inv = CultureInfo.InvariantCulture;
        double heading = HeadingOf(NoseDir);
        for (int e = -80; e <= 80; e += 10)
        {
            if (e == 0) continue;
            Seg(Nav(heading - 6, e), Nav(heading + 6, e), Nose, 0.8f);
            var at = Pt(Nav(heading + 8, e), out float d);
            if (!Hidden(at, d)) _p.Text(at, e.ToString(inv), Nose, Fade(d, 0.3f), 9f * _ts);
        }
        var down = -Nav(0, 90);
        _bank = Math.Atan2(double3.Dot(Double3Ex.Transform(double3.UnitY, _helm2Cce), down),
            double3.Dot(Double3Ex.Transform(double3.UnitZ, _helm2Cce), down)) / DegD;
        float a = -MathF.PI / 2 + (float)(_bank * DegD), r = _rs * 0.97f;
        _p.Triangle(OnRim(a, r - 10f * _ts), OnRim(a - 6f * _ts / r, r), OnRim(a + 6f * _ts / r, r), Nose, 1f);
        _p.Text(OnRim(a, r - 20f * _ts), (_bank < 0 ? "" : "+") + _bank.ToString("F0", inv) + "\u00b0", Nose, 1f, 10f * _ts, 0.5f);
    }

    /// <summary>Where the craft points, in the ball's frame: the helm's x axis.</summary>
    double3 NoseDir => Double3Ex.Transform(double3.UnitX, _helm2Cce);

    /// <summary>A direction's heading on the ball in degrees, -180 to 180.</summary>
    double HeadingOf(double3 d) => Math.Atan2(double3.Dot(d, Nav(90, 0)), double3.Dot(d, Nav(0, 0))) / DegD;

    /// <summary>Above the ball: the nose's heading and pitch on the ball, then altitude and speed.</summary>
    void RimTop()
    {
        Measure("nav");
        var nose = NoseDir;
        double heading = HeadingOf(nose);
        double pitch = Math.Asin(Math.Clamp(double3.Dot(nose, Nav(0, 90)), -1, 1)) / DegD;
        if (heading < 0) heading += 360;
        var inv = CultureInfo.InvariantCulture;
        var cells = new (string value, string name)[]
        {
            (_v.NavBallData.Frame.ToString().ToUpperInvariant(), "FRAME"),
            (heading.ToString("000", inv) + "\u00b0", "HEADING"),
            ((pitch < 0 ? "" : "+") + pitch.ToString("F1", inv) + "\u00b0", "PITCH"),
            (Dist(_v.NavBallData.Altitude), "ALTITUDE"),
            (Speed(_v.Orbit.StateVectors.VelocityCci.Length()), "SPEED"),
        };
        bool named = Show("top");
        float r = _rs * 1.045f + 25f * _ts;
        float step = 14f * Deg * MathF.Max(1f, 200f / MathF.Max(r, 1f));
        for (int i = 0; i < cells.Length; i++)
        {
            float ang = -MathF.PI / 2 + (i - (cells.Length - 1) * 0.5f) * step;
            _p.BentText(_c, r, ang, cells[i].value, Ink, 1f, 11f * _ts, false);
            if (named) _p.BentText(_c, r + 13f * _ts, ang, cells[i].name, Dim, 1f, 8.5f * _ts, false);
        }
        // Above the names, the navball's frames, each a hit that switches to it.
        if (!named) return;
        var v = _v;
        for (int i = 0; i < Frames.Length; i++)
        {
            var (id, name, kind) = Frames[i];
            float ang = -MathF.PI / 2 + (i - (Frames.Length - 1) * 0.5f) * step * 0.8f;
            bool on = v.NavBallData.Frame == kind;
            _p.BentText(_c, r + 30f * _ts, ang, id, on ? Ink : Dim, on ? 1f : 0.7f, 9f * _ts, false);
            var at = OnRim(ang, r + 30f * _ts);
            var half = new Vector2(_p.TextWidth(id, 9f * _ts) * 0.5f + 3f * _ts, 7f * _ts);
            _hits.Add(new Hit("frame:" + id, at - half, at + half, () => v.SetNavBallFrame(kind), null, false));
            if (Vector2.Distance(at, _mouse) < half.X) _tip = name;
        }
    }
}
