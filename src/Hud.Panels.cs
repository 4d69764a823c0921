/*
 * The orbit panel's dial and apsis rows, the flight panel's rows, the glance line across the top
 * centre, and the small helpers the ring menu builds its items from. Each panel scales _ts by its
 * own PanelScale, opens its plate, and puts _ts back to _ts0 in a finally block. Orbit figures come
 * from the craft's state vectors round its parent body; the conic is drawn through a BallView.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

internal sealed partial class Hud
{
    /// <summary>A row cursor down the flight panel, in unscaled pixels below _aFly.</summary>
    struct FlyCursor
    {
        public float y;
    }

    float _glanceBottom;
    double _glanceAt = double.NaN;

    /// <summary>
    /// The screen y of the glance line's lower edge, or 0 when this frame drew no glance line.
    /// </summary>
    public float GlanceBottom => _glanceAt == _clock ? _glanceBottom : 0f;

    const double GravConst = 6.6743e-11;

    /// <summary>
    /// Eccentricity, semi-latus rectum and the periapsis and side axes of the conic through a
    /// state; a near-circular path takes the position as its periapsis axis, as DrawOrbit does.
    /// </summary>
    static (double ecc, double p, double3 peri, double3 side) Conic((double3 pos, double3 vel) o, double mu)
    {
        var h = double3.Cross(o.pos, o.vel);
        double l = h.Length(), r = o.pos.Length();
        if (l <= 1e-3 || r <= 1.0) return (0, 0, double3.UnitX, double3.UnitY);
        var e = double3.Cross(o.vel, h) / mu - o.pos / r;
        double ecc = e.Length();
        var peri = ecc > 1e-6 ? e / ecc : o.pos / r;
        return (ecc, l * l / mu, peri, double3.Cross(h / l, peri));
    }

    void OrbitPanelBody()
    {
        var body = _v.Parent;
        if (body == null) return;
        var sv = _v.Orbit.StateVectors;
        var o = (pos: sv.PositionCci, vel: sv.VelocityCci);
        double mu = GravConst * body.Mass, rb = body.MeanRadius;
        var (ecc, p, peri, side) = Conic(o, mu);
        if (p <= 0 || mu <= 0) return;
        var a = new BallView { mu = mu, peri = peri, side = side, ecc = ecc, semiLatus = p };
        double ra = ApoapsisRadius(o, ref a), rp = p / (1 + ecc);
        bool closed = ra > 0;
        // A closed orbit is fitted round its own middle; an open one round the body, far enough
        // out to show the bend past periapsis.
        var mid = closed ? peri * ((rp - ra) * 0.5) : default;
        double reach = closed ? (ra + rp) * 0.5 : Math.Max(3 * rp, 1.3 * o.pos.Length());
        reach = Math.Max(reach, rb + mid.Length());
        float dial = 68 * _ts;
        a.c2 = _aOrb + new Vector2(68, 68) * _ts;
        a.centre = mid;
        a.right = peri;
        a.up = side;
        a.k = (float)(dial * 0.9 / reach);
        a.dial = dial;
        a.radius = rb;
        a.air = rb + (body.GetPhysicalAtmosphere()?.Height ?? 0.0);
        a.dot = _ts;
        a.s = _ts;
        a.names = Show("orb");
        a.closed = closed;
        a.cb = Project(default, ref a);

        _p.Circle(a.c2, dial, Dim, 0.25f);
        _p.Disc(a.cb, (float)(rb * a.k), Ground, 0.45f);
        if (a.air > rb) _p.Circle(a.cb, (float)(a.air * a.k), Sky, 0.35f);
        DrawOrbit(o, Ink, false, _v.Id, ref a);
        var at = Project(o.pos, ref a);
        // Far out on an open path the craft is kept on the dial's edge, toward where it is.
        if (!OnDial(at, ref a)) _p.Disc(a.c2 + Outward(at, ref a) * dial, 2.4f * _ts, Ink, 1f);
        if (_v.Target is Vehicle t && !t.IsDisposed && t.Parent == body)
            DrawOrbit((t.Orbit.StateVectors.PositionCci, t.Orbit.StateVectors.VelocityCci), Tgt, true, "TGT", ref a);
        DrawPoint(peri, rp, "PE", ref a);
        if (closed) DrawPoint(-peri, ra, "AP", ref a);

        // Times to the apsides from the mean anomaly; n is the mean motion.
        double ta = Math.Atan2(double3.Dot(o.pos, side), double3.Dot(o.pos, peri));
        double m = MeanFromTrue(ta, ecc);
        double sma = Math.Abs(p / (1 - ecc * ecc));
        double n = Math.Sqrt(mu / (sma * sma * sma));
        double Ahead(double target) => (target - m) - Math.Floor((target - m) / Math.Tau) * Math.Tau;
        if (closed)
        {
            // Twelve equal steps of time round the orbit: close together near apoapsis, spread out
            // near periapsis.
            for (int i = 1; i < 12; i++)
            {
                var q = Project(ConicPoint(TrueFromMean(m + i * Math.Tau / 12, ecc), ref a), ref a);
                if (OnDial(q, ref a)) _p.Disc(q, 1.2f * _ts, Dim, 0.6f);
            }
        }

        var x = _aOrb.X;
        float y = a.c2.Y + dial + 18 * _ts;
        void Row(string name, string value, Rgb col, string time)
        {
            _p.Text(new Vector2(x, y), name, Dim, 1f, 9.5f * _ts);
            _p.Text(new Vector2(x + 30 * _ts, y), value, col, 1f, 11.5f * _ts);
            if (time.Length > 0) _p.Text(new Vector2(x + 136 * _ts, y), time, Dim, 1f, 10f * _ts, 1f);
            y += 18 * _ts;
        }
        Row("AP", closed ? Dist(ra - rb) : "ESCAPE", closed ? Ink : Charge, closed ? Dur(Ahead(Math.PI) / n) : "");
        // An open path past periapsis has no periapsis ahead.
        double toPe = closed ? Ahead(Math.Tau) / n : -m / n;
        Row("PE", Dist(rp - rb), rp < a.air ? Warn : Ink, toPe > 0 ? Dur(toPe) : "");
        if (closed) Row("T", Dur(Math.Tau / n), Ink, "");
        Row("ECC", ecc.ToString("F3", CultureInfo.InvariantCulture), Ink, "");
    }

    /// <summary>The speed away from the body's centre, signed.</summary>
    static string Climb(StateVectors sv)
    {
        double r = sv.PositionCci.Length();
        double climb = r > 1 ? double3.Dot(sv.VelocityCci, sv.PositionCci) / r : 0;
        return (climb < 0 ? "-" : "+") + Speed(climb);
    }

    void FlightPanel()
    {
        _flyHeight = 0;
        var burn = _v.FlightComputer.Burn;
        var target = _v.Target as Vehicle;
        if (target is { IsDisposed: true }) target = null;
        // The panel has something to say only with a burn planned or a target picked.
        if (!ForceFlight && burn == null && target == null) return;
        if (!Shown("fly")) return;
        _ts = _ts0 * Settings.PanelScale("fly");
        Plate("fly");
        try
        {
            bool named = Show("fly");
            var row = new FlyCursor();
            void Row(string name, string value, Rgb col)
            {
                var at = FlyAt(ref row);
                _p.Text(at, value, col, 1f, 12f * _ts);
                if (named) _p.Text(at + new Vector2(FlyWidth * _ts, 0), name, Dim, 1f, 9f * _ts, 1f);
                row.y += 18;
            }
            void Group()
            {
                if (row.y > 0) row.y += 8;
                FlyRule(ref row);
            }
            var sv = _v.Orbit.StateVectors;
            Group();
            Row("SPEED", Speed(sv.VelocityCci.Length()), Ink);
            Row("VERTICAL", Climb(sv), Ink);
            Group();
            Row("STAGE dV", Speed(_v.NavBallData.DeltaV), Ink);
            Row("TOTAL dV", Speed(_v.Parts.PerformanceSequences.TotalDeltaV), Dim);
            if (burn != null)
            {
                Group();
                Row("BURN", Speed(burn.DeltaV.Length()), Mnv);
                double left = burn.Time.Seconds() - Universe.GetElapsedSeconds();
                Row("BURN IN", left > 0 ? Dur(left) : "NOW", left > 0 ? Ink : Charge);
            }
            if (target != null)
            {
                Group();
                Row("TARGET", target.Id.ToUpperInvariant(), Tgt);
                var tv = target.Orbit.StateVectors;
                if (target.Parent == _v.Parent)
                {
                    var dp = tv.PositionCci - sv.PositionCci;
                    var dv = tv.VelocityCci - sv.VelocityCci;
                    double d = dp.Length();
                    Row("DISTANCE", Dist(d), Ink);
                    Row("REL SPEED", Speed(dv.Length()), Ink);
                    // Closing speed is positive while the gap shrinks.
                    double closing = d > 0 ? -double3.Dot(dv, dp) / d : 0;
                    Row("CLOSING", (closing < 0 ? "-" : "+") + Speed(closing), closing > 0 ? Ink : Dim);
                }
                else Row("ORBITS", target.Parent?.Id?.ToUpperInvariant() ?? "--", Dim);
            }
            _flyHeight = row.y;
        }
        finally
        {
            PlateEnd();
            _ts = _ts0;
        }
    }

    /// <summary>
    /// The glance line: altitude, speed, climb and both apsides across the top centre, each value
    /// over its name.
    /// </summary>
    void Glance()
    {
        _glanceAt = _clock;
        _glanceBottom = 0;
        if (!Shown("top")) return;
        _ts = _ts0 * Settings.PanelScale("top");
        Plate("top");
        try
        {
            var body = _v.Parent;
            var sv = _v.Orbit.StateVectors;
            var cells = new List<(string name, string value, Rgb col)>
            {
                ("ALTITUDE", Dist(_v.NavBallData.Altitude), Ink),
                ("SPEED", Speed(sv.VelocityCci.Length()), Ink),
                ("VERTICAL", Climb(sv), Ink),
            };
            if (body != null && body.Mass > 0)
            {
                var (ecc, p, _, _) = Conic((sv.PositionCci, sv.VelocityCci), GravConst * body.Mass);
                double rb = body.MeanRadius, rp = p / (1 + ecc);
                double air = rb + (body.GetPhysicalAtmosphere()?.Height ?? 0.0);
                cells.Add(("APOAPSIS", ecc < 1 ? Dist(p / (1 - ecc) - rb) : "ESCAPE", ecc < 1 ? Ink : Charge));
                cells.Add(("PERIAPSIS", Dist(rp - rb), rp < air ? Warn : Ink));
            }
            bool named = Show("top");
            float wide = GlanceWidth * _ts, cell = wide / cells.Count;
            float x0 = _aTop.X - wide * 0.5f, y = _aTop.Y + 22 * _ts;
            for (int i = 0; i < cells.Count; i++)
            {
                float cx = x0 + cell * (i + 0.5f);
                if (i > 0) _p.Line(new Vector2(x0 + cell * i, y - 10 * _ts), new Vector2(x0 + cell * i, y + 24 * _ts), Dim, 0.3f);
                _p.Text(new Vector2(cx, y), cells[i].value, cells[i].col, 1f, 16f * _ts, 0.5f);
                if (named) _p.Text(new Vector2(cx, y + 20 * _ts), cells[i].name, Dim, 1f, 9f * _ts, 0.5f);
            }
            _glanceBottom = _aTop.Y + GlanceHeight * _ts;
        }
        finally
        {
            PlateEnd();
            _ts = _ts0;
        }
    }

    // ---- ring menu ------------------------------------------------------------------------------

    /// <summary>
    /// A flight-computer mode on the ring: lit while the craft is in it, locked out where the
    /// flight computer refuses it, and sent to the game's input buffer when clicked.
    /// </summary>
    MenuItem ModeItem(string id, string shortName, string name, Enum value)
    {
        var fc = _v.FlightComputer;
        bool manual = fc.AttitudeMode == FlightComputerAttitudeMode.Disabled;
        // Attitude holds count only while the autopilot is on, as on the bottom rim.
        bool on = value switch
        {
            FlightComputerAttitudeMode mode => fc.AttitudeMode == mode,
            VehicleReferenceFrame or FlightComputerAttitudeTrackTarget => !manual && _v.IsSet(value),
            _ => _v.IsSet(value),
        };
        return new MenuItem("menu:" + id, shortName, name, on, _v.IsFlightComputerDisabled(value), () => Send(value));
    }

    void HudOff()
    {
        SettingsOpen = false;
        MenuOpen = false;
        Settings.Enabled = false;
        Settings.Save();
        Log.Info("from its button: off");
    }

    void CloseMenu()
    {
        MenuOpen = false;
        SettingsOpen = false;
    }

    /// <summary>
    /// A group's length along its ring: its label and a gap, then its items with a gap between
    /// each, at the sizes DrawMenu draws them.
    /// </summary>
    float GroupWidth((string Label, Rgb Colour, List<MenuItem> Items) group)
    {
        float gap = 10f * _ts;
        float w = group.Label.Length > 0 ? MenuWidth(group.Label, 9f * _ts) + gap : 0f;
        for (int i = 0; i < group.Items.Count; i++)
            w += MenuWidth(group.Items[i].Short, 10.5f * _ts) + (i > 0 ? gap : 0f);
        return w;
    }

    /// <summary>The length bent text takes along a ring, whatever its radius.</summary>
    float MenuWidth(string s, float size) => _p.BentSpan(s, 1f, size, 1.2f);
}
