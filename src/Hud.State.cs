/*
 * Holds the shared state, colour and menu tables, and small geometry and layout helpers for a
 * heads-up display drawn around an attitude ball. Every drawing helper writes through the one pen
 * `_p`, so line, disc, circle and text output all pass through the same object. The orbit helpers
 * take a `BallView` by reference, which carries the gravitational parameter, projection axes,
 * centre, scale and dial radius. They turn a position and velocity into conic points and project
 * them onto the dial. The scale and row helpers place ticks and text from a cursor or column
 * struct, also passed by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Brutal.GlfwApi;
using Brutal.Numerics;
using Brutal.ImGuiApi;
using KSA;
using StarMap.API;
using static Brutal.ImGuiApi.ImGui;

namespace SpatialHud;

internal sealed partial class Hud
{
    /// <summary>
    /// The single pen that every drawing helper in this class writes lines, discs, circles and text
    /// through.
    /// </summary>
    private readonly Pen _p = new();
    private readonly List<Hit> _hits = [];
    private readonly List<Mark> _marks = [];
    /// <summary>
    /// Each entry holds an anchor point, a span, a rotation and rows of text, each row with its
    /// colour and alpha.
    /// </summary>
    private readonly List<(Vector2 hang, float span, float rot, (string t, Rgb c, float a)[] rows)> _late = [];
    public string Diagnostics { get; private set; } = "";

    // ---- the panels ----
    private double _bank = double.NaN;
    private bool _snapArmed = true;
    private readonly Dictionary<string, (Vector2 Min, Vector2 Max)> _boxes = [];
    private readonly Dictionary<string, (Vector2 Min, Vector2 Max)> _boxNow = [];
    /// <summary>
    /// Starts at -1e9, far below any real reading of this value.
    /// </summary>
    double _resetArmedAt = -1e9;

    // ---- the navball ----
    private readonly List<(Vector2[] pts, Vector2 box0, Vector2 box1)> _mask = [];

    string _zone = "";

    // ---- fuel ----
    readonly Dictionary<string, Tank> _tanks = [];
    readonly List<Tank> _tankRows = [];

    // ---- stages ----
    readonly List<Stage> _stages = [];

    // ---- events ----
    readonly List<Event> _events = [];
    readonly List<DoseTerm> _doseTerms = [];
    /// <summary>
    /// Starts as NaN, like `_doseMsvH` below.
    /// </summary>
    double _orbitDoseMsvH = double.NaN;
    readonly OrbitDoseAverageCache _orbitDoseCache = new();
    double _doseMsvH = double.NaN;
    double _sinceSlow = 99;
    double _stageAnimAt = -1e9;

    int _lastNext = int.MinValue;
    bool _apListed = true;
    /// <summary>
    /// Typed as `Enum` so it can hold a value from any of the enum types that the `Att` and `Sets`
    /// tables mix.
    /// </summary>
    Enum _lastTarget = FlightComputerAttitudeTrackTarget.ProgradeVelocity;

    // ---- crew ----
    readonly List<(KittenRosterEntryData card, IVASeat seat, KittenEva eva)> _crew = [];

    private readonly Dictionary<string, (Vector2 Min, Vector2 Max)> _frames = [];
    private readonly Dictionary<string, (Vector2 Min, Vector2 Max)> _lastFrames = [];
    private readonly HashSet<string> _refresh = [];
    private readonly List<PanelMenu.Entry> _menuList = [];

    // ===================================================================
    // navball
    // ===================================================================

    static readonly Rgb Ink = new(255, 255, 255);
    static readonly Rgb Dim = new(200, 205, 214);
    static readonly Rgb Sky = new(90, 169, 255);
    static readonly Rgb Ground = new(192, 138, 74);
    static readonly Rgb Warn = new(255, 93, 77);
    static readonly Rgb Nose = new(255, 138, 60);
    static readonly Rgb Charge = new(255, 200, 87);
    static readonly Rgb HoldPink = new(255, 123, 234);
    static readonly Rgb NoseIn = new(166, 255, 58);
    static readonly Rgb NoseOut = new(255, 176, 31);
    static readonly Rgb Pro = new(214, 234, 75);
    static readonly Rgb Nml = new(227, 107, 214);
    static readonly Rgb Rad = new(85, 214, 242);
    static readonly Rgb Tgt = new(255, 127, 168);
    static readonly Rgb Mnv = new(127, 154, 255);

    // the fuel palette: teal, violet, blue, rose and sage, in that order
    static readonly Rgb[] TankColours = [
        new(95, 224, 200), new(185, 162, 255), new(154, 208, 255),
        new(240, 160, 192), new(200, 224, 128)];

    // the radius at apoapsis, or 0 when the orbit is not bound
    double ApoapsisRadius((double3 pos, double3 vel) o, ref BallView a)
    {
        // Specific orbital energy is v²/2 − μ/r, with r floored at 1 so a position at the centre
        // cannot divide by zero.
        double r = o.pos.Length();
        double energy = o.vel.LengthSquared() * 0.5 - a.mu / Math.Max(r, 1.0);
        // Written as `!(energy < 0)` so zero, positive and NaN energy all return 0: parabolic and
        // hyperbolic paths have no apoapsis.
        if (!(energy < 0)) return 0;
        // Semi-major axis a = −μ/(2ε), positive because ε is negative here.
        double sma = -a.mu / (2 * energy);
        double h2 = double3.Cross(o.pos, o.vel).LengthSquared();
        // Eccentricity is sqrt(1 + 2εh²/μ²), floored at 0 against rounding, and apoapsis is
        // a(1+e); for μ=1, r=1, v=1 this gives ε=−0.5, a=1, e=0 and a radius of 1.
        return sma * (1 + Math.Sqrt(Math.Max(0, 1 + 2 * energy * h2 / (a.mu * a.mu))));
    }

    /// <summary>
    /// Takes the offset from the centre along the right and up axes, negates the up part because
    /// screen y grows downward, scales by `k` and shifts to `c2`.
    /// </summary>
    Vector2 Project(double3 q, ref BallView a) => a.c2 + new Vector2(
        (float)double3.Dot(q - a.centre, a.right),
        -(float)double3.Dot(q - a.centre, a.up)) * a.k;

    /// <summary>
    /// Accepts points up to 2% beyond the dial radius, so marks right on the rim still count.
    /// </summary>
    bool OnDial(Vector2 q, ref BallView a) => Vector2.Distance(q, a.c2) <= a.dial * 1.02f;

    // whether a place lies in the planet's shadow
    bool Shadowed(double3 place, ref BallView a) {
        if (!a.haveSun) return false;
        // The component of the place along the sun direction; negative means it is on the far side
        // of the planet from the sun.
        double d = double3.Dot(place, a.sun);
        if (!(d < 0)) return false;
        // The shadow is treated as a cylinder: the distance from the sun line (exact when `a.sun`
        // is unit length) must be under the planet radius.
        return (place - a.sun * d).Length() < a.radius;
    }

    void DrawOrbit((double3 pos, double3 vel) o, Rgb col, bool dashed, string name, ref BallView a)
    {
        // 96 segments, or 97 samples, over the whole sweep of true anomaly.
        const int steps = 96;
        double3 h = double3.Cross(o.pos, o.vel);           // orbit normal
        double l = h.Length();
        double r = o.pos.Length();
        // Near-zero angular momentum (a radial or stalled path) or a position at the centre gives
        // no usable plane, so nothing is drawn.
        if (l <= 1e-3 || r <= 1.0) return;
        // Eccentricity vector v×h/μ − r/|r|, which points toward periapsis and whose length is the
        // eccentricity.
        double3 e = double3.Cross(o.vel, h) / a.mu - o.pos / r;
        double ecc = e.Length();
        // Semi-latus rectum p = h²/μ, used in the conic radius p/(1 + e cos θ).
        double p = l * l / a.mu;
        // A near-circular orbit has no periapsis direction, so the current position direction
        // stands in as the reference.
        double3 peri = ecc > 1e-6 ? e / ecc : o.pos / r;
        // Lies in the orbit plane at right angles to `peri`, so `peri` and `side` span the plane.
        double3 side = double3.Cross(h / l, peri);
        // Ellipses sweep ±π; near-parabolic and hyperbolic paths stop 0.02 rad short of the
        // asymptote angle acos(−1/e), e.g. e=2 gives acos(−0.5)=2.094, so the sweep is ±2.074.
        double half = ecc < 0.999 ? Math.PI
            : Math.Min(Math.Acos(Math.Clamp(-1 / Math.Max(ecc, 1.0001), -1, 1)) - 0.02, Math.PI);

        Vector2 prev = default;
        bool havePrev = false;
        for (int i = 0; i <= steps; i++)
        {
            double ta = -half + 2 * half * i / steps;
            double rd = 1 + ecc * Math.Cos(ta);
            // A near-zero denominator means the radius runs off toward infinity, so the line is
            // broken instead of joined.
            if (rd <= 1e-6) { havePrev = false; continue; }
            double3 pos = (peri * Math.Cos(ta) + side * Math.Sin(ta)) * (p / rd);
            Vector2 q = Project(pos, ref a);
            // Off-dial points break the line, so no segment crosses the dial edge.
            if (!OnDial(q, ref a)) { havePrev = false; continue; }
            if (havePrev)
            {
                // Dashed tracks draw only the segments ending on even samples, which is every
                // other segment.
                if ((!dashed || i % 2 == 0))
                    _p.Line(prev, q, col, 0.9f);
            }
            prev = q; havePrev = true;
        }

        // An empty name means the track is drawn with no position marker.
        if (name.Length == 0) return;
        Vector2 at = Project(o.pos, ref a);
        if (!OnDial(at, ref a)) return;
        // A larger shadow disc goes down first so the coloured dot stays readable over any
        // background.
        _p.Disc(at, 3.4f * a.dot, Pen.Shadow, 0.8f);
        _p.Disc(at, 2.4f * a.dot, col);
        if (a.names) _p.Text(at + new Vector2(0, -9 * a.s), name, col, size: 8.5f * a.s, align: 0.5f);
    }

    void DrawPoint(double3 dir, double r, string name, ref BallView a)
    {
        Vector2 at = Project(dir * r, ref a);
        // With `a.closed` set, the point is drawn even when it projects off the dial.
        if (!a.closed && !OnDial(at, ref a)) return;
        // Turns red when the radius is below `a.air`, otherwise white.
        _p.Circle(at, 3.2f * a.dot, r < a.air ? Warn : Ink, 0.9f);
        // The label sits 9 scaled units out from `a.cb` along the point's direction; the floor of
        // 1 avoids dividing by zero at `a.cb` itself.
        if (a.names) _p.Text(at + (at - a.cb) * (9 * a.s / MathF.Max(1, (at - a.cb).Length())), name, Dim, size: 8.5f * a.s, align: 0.5f);
    }

    /// <summary>
    /// The same conic radius as in `DrawOrbit`, but using the periapsis axis, side axis, semi-latus
    /// rectum and eccentricity stored in the `BallView`.
    /// </summary>
    double3 ConicPoint(double ta, ref BallView a) => a.peri * (Math.Cos(ta) * a.semiLatus / (1 + a.ecc * Math.Cos(ta)))
        + a.side * (Math.Sin(ta) * a.semiLatus / (1 + a.ecc * Math.Cos(ta)));

    // what a dot outside the dial is edged by
    Vector2 Outward(Vector2 q, ref BallView a) { Vector2 d = q - a.cb; return d.Length() > 0.5f ? Vector2.Normalize(d) : new(1, 0); }

    /// <summary>
    /// Rotates the pair (along, off.b) by the direction (nx, ny), scales it by rr, and uses the two
    /// results as weights on `_sR` and `_sU` added to `_c`.
    /// </summary>
    Vector2 ArcAt(double along, ref ArcBasis basis, ref ArcOffset off) => _c + _sR * (float)(basis.nx * along - basis.ny * off.b) * basis.rr
                                                + _sU * (float)(basis.ny * along + basis.nx * off.b) * basis.rr;


    // ===================================================================
    // input
    // ===================================================================

    void FlipBurn() => Send(FlightComputerAction.FlipManeuver, true);
    void StageOn() => Send(VehicleEngine.STAGE_ON, false);
    void StageOff() => Send(VehicleEngine.STAGE_OFF, false);

    /// <summary>
    /// "nav", the same six keys as `ZoneKeys`, then "top", as in `Settings.PanelKeys`.
    /// </summary>
    static readonly string[] PlateKeys = ["nav", "tl", "tr", "bl", "br", "orb", "fly", "top"];
    static readonly Glyph GlyphSettings = new(
        [0.743f, -0.9876f, 0.7881f, -0.9876f, 0.743f, -0.9769f, 0.7881f, -0.9769f,
            0.743f, -0.9713f, 0.7881f, -0.9713f, 0.743f, -0.9605f, 0.7881f, -0.9605f,
            0.743f, -0.9549f, 0.7881f, -0.9549f, 0.743f, -0.9442f, 0.7881f, -0.9442f,
            0.7966f, -0.9951f, 0.7345f, -0.9951f, 0.7345f, -0.9787f, 0.7966f, -0.9787f,
            0.7345f, -0.9531f, 0.7966f, -0.9531f, 0.7345f, -0.9367f, 0.7966f, -0.9367f],
        [0, 2, 1, 0, 3, 1, 2, 3, 12, 13, 5, 4, 13, 14, 6, 7, 8, 10, 9, 8, 11, 9, 10, 11,
            4, 6, 7, 5, 15, 12, 16, 18, 19, 17, 18, 19],
        [[0, 1, 3, 2], [8, 9, 11, 10], [4, 5, 7, 6]]);
    static readonly Rgb BtnRocket = new(255, 138, 60);
    static readonly Rgb BtnPlane = new(95, 224, 200);
    static readonly Glyph GlyphReset = MakeReset();
    static readonly Rgb BtnReset = new(255, 106, 42);
    /// <summary>
    /// The same colour as `Sky`.
    /// </summary>
    static readonly Rgb BtnBlue = Sky;
    static readonly Rgb BtnYellow = new(255, 216, 74);
    static readonly Rgb BtnMagenta = new(255, 90, 209);

    internal readonly partial record struct Hit(string Id, Vector2 Min, Vector2 Max, Action Act, Action<Vector2>? Drag = null,
        bool Both = false);

    /// <summary>
    /// `PlateKeys` without "nav" and "top", since the zone "top" is the navball's top rim.
    /// </summary>
    static readonly string[] ZoneKeys = ["tl", "tr", "bl", "br", "orb", "fly"];

    static readonly Rgb BackGround = new(58, 163, 85), BackSky = new(60, 200, 230), BackSpace = new(4, 6, 10);

    /// <summary>
    /// The same six ids, labels and frame kinds, in the same order, as the first three fields of
    /// `Att`.
    /// </summary>
    static readonly (string id, string name, VehicleReferenceFrame kind)[] Frames = [
        ("STAR", "Fixed to the stars", VehicleReferenceFrame.FixedInertial),
        ("SURF", "Surface", VehicleReferenceFrame.Surface),
        ("ORBT", "Orbital horizon", VehicleReferenceFrame.Orbit),
        ("OVEL", "Orbital velocity", VehicleReferenceFrame.OrbitVelocity),
        ("TGT", "Target", VehicleReferenceFrame.Target),
        ("BURN", "Planned burn", VehicleReferenceFrame.Maneuver)];

    /// <summary>
    /// Resolved once by reflection when the type initialises, since the field is private and
    /// static.
    /// </summary>
    static readonly FieldInfo CrewScroll = typeof(CrewPortraitPanel).GetField("_scrollOffset",
        BindingFlags.Static | BindingFlags.NonPublic)!;

    static readonly Rgb Black = new(0, 0, 0);

    /// <summary>
    /// Each frame with its track targets; STAR has none, and the values are typed `Enum` so that
    /// different enum types share one row shape.
    /// </summary>
    static readonly (string id, string name, VehicleReferenceFrame kind, (string label, string desc, Enum v)[] rows)[] Att = [
        ("STAR", "Fixed to the stars", VehicleReferenceFrame.FixedInertial, []),
        ("SURF", "Surface", VehicleReferenceFrame.Surface, [
            ("FWD", "Surface forward", FlightComputerAttitudeTrackTarget.SurfaceForward),
            ("BACK", "Surface backward", FlightComputerAttitudeTrackTarget.SurfaceBackward),
            ("UP", "Surface upward", FlightComputerAttitudeTrackTarget.SurfaceUp),
            ("DOWN", "Surface downward", FlightComputerAttitudeTrackTarget.SurfaceDown)]),
        ("ORBT", "Orbital horizon", VehicleReferenceFrame.Orbit, [
            ("AHEAD", "Horizon ahead", FlightComputerAttitudeTrackTarget.HorizonAhead),
            ("BEHIND", "Horizon behind", FlightComputerAttitudeTrackTarget.HorizonBehind),
            ("RAD OUT", "Radial outward", FlightComputerAttitudeTrackTarget.RadialOut),
            ("RAD IN", "Radial inward", FlightComputerAttitudeTrackTarget.RadialIn)]),
        ("OVEL", "Orbital velocity", VehicleReferenceFrame.OrbitVelocity, [
            ("PROGDE", "Prograde", FlightComputerAttitudeTrackTarget.ProgradeVelocity),
            ("RETRO", "Retrograde", FlightComputerAttitudeTrackTarget.RetrogradeVelocity),
            ("NORMAL", "Orbit normal", FlightComputerAttitudeTrackTarget.Normal),
            ("ANTINML", "Orbit anti-normal", FlightComputerAttitudeTrackTarget.AntiNormal),
            ("OUT", "Velocity outward", FlightComputerAttitudeTrackTarget.VelocityOut),
            ("IN", "Velocity inward", FlightComputerAttitudeTrackTarget.VelocityIn)]),
        ("TGT", "Target", VehicleReferenceFrame.Target, [
            ("TOWARD", "Toward the target", FlightComputerAttitudeTrackTarget.TowardTarget),
            ("AWAY", "Away from the target", FlightComputerAttitudeTrackTarget.AwayFromTarget),
            ("ANTIVEL", "Against relative velocity", FlightComputerAttitudeTrackTarget.AntiTargetVelocity),
            ("ALIGN", "Align with the target", FlightComputerAttitudeTrackTarget.TargetAlign)]),
        ("BURN", "Planned burn", VehicleReferenceFrame.Maneuver, [
            ("POS", "Burn direction", FlightComputerAttitudeTrackTarget.ManeuverNodeDirection),
            ("NEG", "Against burn direction", FlightComputerAttitudeTrackTarget.AntiManeuverNodeDirection)])];

    /// <summary>
    /// Three setting groups whose rows mix three enum types through `Enum`, in the same row shape
    /// as `Att`.
    /// </summary>
    static readonly (string head, (string label, string desc, Enum v)[] rows)[]
        Sets = [
        ("ROLL", [("ANY", "Stop the roll only", FlightComputerRollMode.Disabled),
        ("NORM", "Top follows the target", FlightComputerRollMode.Enabled),
        ("INVERT", "Top opposite the target", FlightComputerRollMode.Inverted)]),
        ("PROFILE", [("STRICT", "Fast, accurate, thirsty", FlightComputerAttitudeProfile.Strict),
        ("BALNCE", "Balanced", FlightComputerAttitudeProfile.Balanced),
        ("RELAX", "Slow, loose, frugal", FlightComputerAttitudeProfile.Relaxed)]),
        ("MANUAL THRUST", [("DIRECT", "Continuous RCS thrust", FlightComputerManualThrustMode.Direct),
        ("PULSE", "Fine RCS pulses", FlightComputerManualThrustMode.Pulse)])];

    static readonly Rgb PastelGold = new(242, 217, 160), PastelPeach = new(245, 184, 160),
        PastelMint = new(168, 230, 200), PastelLavender = new(201, 184, 245),
        PastelTeal = new(159, 220, 220), PastelRose = new(240, 182, 208);

    /// <summary>
    /// Maps panel keys to an icon and a caption with ordinal matching.
    /// </summary>
    static readonly Dictionary<string, (string Icon, string Label)> PanelInfo = new(StringComparer.Ordinal)
    {
        ["nav"] = ("navball", "NAVBALL"), ["top"] = ("strip", "AIR DATA"),
        ["tl"] = ("time", "TIME"), ["tr"] = ("events", "EVENTS"),
        ["bl"] = ("crew", "CREW"), ["br"] = ("stages", "STAGES"),
        ["orb"] = ("orbit", "ORBIT"), ["fly"] = ("info", "FLIGHT INFO")
    };

    static readonly Rgb Bulb = new(255, 224, 106);
    static readonly Rgb Leaf = new(77, 240, 122);

    /// <summary>
    /// Stores the result of `CrewAlert()` in `_crewAlert`.
    /// </summary>
    void UpdateCrewAlert() => _crewAlert = CrewAlert();

    // ===================================================================
    // scales
    // ===================================================================

    void Tick(float x, float y, Rgb c, float tall, string num, string name, ref Scale bar, float nameShift = 0f)
    {
        // The tick spans ±tall, scaled by `_ts`; the number sits tall+8 below the centre and the
        // name tall+9 above.
        _p.Line(new Vector2(x, y - tall * _ts), new Vector2(x, y + tall * _ts), c, 1f, 1.2f);
        _p.Text(new Vector2(x, y + (tall + 8) * _ts), num, c, size: 9.5f * _ts, align: 0.5f);
        // A `nameShift` of 1 moves the name 3 scaled units right and changes its anchor from 0.5
        // to 0.
        if (bar.named && name.Length > 0)
            _p.Text(new Vector2(x + nameShift * 3 * _ts, y - (tall + 9) * _ts), name, c, size: 9.5f * _ts, align: 0.5f - nameShift * 0.5f);
    }

    /// <summary>
    /// A linear fraction of `top.top`, clamped to the bar; with top 100, v=25 lands a quarter along
    /// and negative values land at `bx`.
    /// </summary>
    static float LinearX(double v, ref Scale bar, ref ScaleTop top) =>
        bar.bx + (float)Math.Clamp(v / top.top, 0, 1) * bar.len;

    /// <summary>
    /// Maps log10 from −2 to 2 onto the bar: 0.01 at the start, 1 at the middle and 100 at the end;
    /// v=10 gives (1+2)/4 = 0.75, and v is floored at 1e-6.
    /// </summary>
    static float LogX(double v, ref Scale bar) =>
        bar.bx + (float)Math.Clamp((Math.Log10(Math.Max(v, 1e-6)) + 2) / 4, 0, 1) * bar.len;

    /// <summary>
    /// Any level other than Nominal or Caution falls through to the warning colour.
    /// </summary>
    internal static Rgb LevelColour(LifeSupportLevel level) => level switch
    {
        LifeSupportLevel.Nominal => Ink,
        LifeSupportLevel.Caution => Charge,
        _ => Warn,
    };

    internal static string TimeLeftText(UniverseTime left)
    {
        double secs = LifeSupportForecast.ToSeconds(left);
        // An infinite forecast means it never runs out, so nothing is shown; zero or less shows
        // "OUT".
        if (double.IsPositiveInfinity(secs)) return "";
        return secs <= 0 ? "OUT" : Dur(secs);
    }

    // ===================================================================
    // info panels
    // ===================================================================

    Vector2 FlyAt(ref FlyCursor row) => _aFly + new Vector2(0, row.y) * _ts;

    void FlyRule(ref FlyCursor row)
    {
        // Skips the first row, so rules only separate rows, drawn 15 units above each later row
        // across `FlyWidth`.
        if (row.y > 0)
            _p.Line(FlyAt(ref row) + new Vector2(0, -15) * _ts, FlyAt(ref row) + new Vector2(FlyWidth, -15) * _ts, Dim, 0.25f);
    }

    void InfoRow(float yy, string value, Rgb col, string name, ref InfoColumn col0, float size = 11.5f)
    {
        // The value is left-anchored at `x0`, and the optional name is right-anchored at `xr` in
        // smaller dim text.
        _p.Text(col0.at + new Vector2(col0.x0, yy * col0.s), value, col, size: size * col0.s, align: 0);
        if (col0.names) _p.Text(col0.at + new Vector2(col0.xr, yy * col0.s), name, Dim, size: 8.5f * col0.s, align: 1);
    }

    Vector2 Flat(double3 d, ref SideColumn side) =>
        new((float)double3.Dot(d, side.mine.Y), (float)double3.Dot(d, side.mine.Z));

    void SideRow(float yy, string value, Rgb col, string name, ref SideColumn side, float size = 11.5f)
    {
        _p.Text(side.at + new Vector2(side.x0, yy * side.s), value, col, size: size * side.s, align: 0);
        // Unlike `InfoRow`, the name drops 13 units below the value row.
        if (side.names) _p.Text(side.at + new Vector2(side.xr, (yy + 13) * side.s), name, Dim, size: 8f * side.s, align: 1);
    }

    /// <summary>
    /// 244 plus 40 per decade of h, clamped to six decades: h below 10 gives 244, h=1e4 gives 404,
    /// and the widest is 484.
    /// </summary>
    internal static float ReadoutWidth(double h) =>
        244 + 40 * (float)Math.Clamp(Math.Log10(Math.Max(1, h)), 0, 6);
}
