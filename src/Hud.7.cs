/*
 * The nav sphere: the belts round the craft, the ball with its grid, markers and nose, and the
 * rim readouts on its left (engine), right (tanks) and top (frame, heading, pitch, altitude and
 * speed), plus Gather, which refreshes the slow lists (tanks, stages, events, dose) four times a
 * second. The small structs here carry what the helpers in Hud.5.cs take by ref.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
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

    void Gather() => throw new NotImplementedException();
    int CrewAlert() => throw new NotImplementedException();
    void Belts() => throw new NotImplementedException();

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
            var rout = Cce(sv.PositionCci);
            var nml = Cce(double3.Cross(sv.PositionCci, sv.VelocityCci));
            _marks.Add(new("pro", pro, Pro, "PROGRADE", FlightComputerAttitudeTrackTarget.ProgradeVelocity, "PRO", "GRADE"));
            _marks.Add(new("ret", -pro, Pro, "RETROGRADE", FlightComputerAttitudeTrackTarget.RetrogradeVelocity, "RETRO", "GRADE"));
            _marks.Add(new("nml", nml, Nml, "NORMAL", FlightComputerAttitudeTrackTarget.Normal, "NOR", "MAL"));
            _marks.Add(new("anml", -nml, Nml, "ANTI-NORMAL", FlightComputerAttitudeTrackTarget.AntiNormal, "ANTI", "NORMAL"));
            _marks.Add(new("rout", rout, Rad, "RADIAL OUT", FlightComputerAttitudeTrackTarget.RadialOut, "RAD", "OUT"));
            _marks.Add(new("rin", -rout, Rad, "RADIAL IN", FlightComputerAttitudeTrackTarget.RadialIn, "RAD", "IN"));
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

        var nose = Pt(NoseDir, out float nd);
        if (nd < 0.5f)
        {
            _p.Line(nose - new Vector2(12f, 0) * _ts, nose - new Vector2(4f, 0) * _ts, Nose, 1f, 2f);
            _p.Line(nose + new Vector2(4f, 0) * _ts, nose + new Vector2(12f, 0) * _ts, Nose, 1f, 2f);
            _p.Disc(nose, 2.2f * _ts, Nose, 1f);
        }
    }
    void RimLeft() => throw new NotImplementedException();
    void RimRight() => throw new NotImplementedException();

    /// <summary>Where the craft points, in the ball's frame: the helm's x axis.</summary>
    double3 NoseDir => Double3Ex.Transform(double3.UnitX, _helm2Cce);

    /// <summary>Above the ball: the nose's heading and pitch on the ball, then altitude and speed.</summary>
    void RimTop()
    {
        Measure("nav");
        var nose = NoseDir;
        double heading = Math.Atan2(double3.Dot(nose, Nav(90, 0)), double3.Dot(nose, Nav(0, 0))) / DegD;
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
    }
}
