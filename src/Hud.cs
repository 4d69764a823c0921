/*
 * Draw runs the readout once per frame. It clears the frame's lists, gives up when there is no
 * controlled craft, the editor is open, there is no camera or the view is under 480x320, then sets
 * the text scale, clips to the view and fits the sphere in SetupSphere. Each drawing section runs
 * through Guard so one throw does not stop the others. Sections bracket their drawing with Plate
 * or Measure, and PlateEnd folds the drawn bounds into _boxNow; KeepBoxes at the end of the frame
 * copies those into _boxes, except that a box under the pointer keeps last frame's size. When
 * attached, the sphere follows the craft's screen projection, with Hold and HoldRadius damping it
 * and snapping it to whole pixels, and BuildMask outlines each part as a convex hull so that
 * InMask, Hidden and DashOut can leave far-side lines off the hull. The glyph builders map unit
 * shapes into a small box.
 */
using Brutal;
using Brutal.Numerics;
using Brutal.ImGuiApi;
using KSA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Array = System.Array;
using MathF = System.MathF;

namespace SpatialHud;

/// <summary>
/// Vehicle readout. Two modes: a 3D sphere riding on the controlled craft,
/// or the same readout moved into a 2D panel layout.
/// </summary>
internal sealed partial class Hud
{
    float _pullDist;
    private const float Deg = MathF.PI / 180f;
    private const double DegD = Math.PI / 180.0;
    /// <summary>
    /// When vehicle scale is off, the sphere radius in metres is the craft's mean radius (at least
    /// 0.5) times this value.
    /// </summary>
    public const double SphereScale = 1.45;
    /// <summary>Sphere scale used when vehicle scale is on.</summary>
    public const double VehicleSphereScale = 1.12;
    public bool MenuOpen;
    public bool SettingsOpen;
    public bool ForceNames;
    // Per-frame state.
    Vehicle _v;
    Vector2 _vpMin, _vpMax;
    Vector2 _c, _sR, _sU; // sR / sU: screen directions of the sphere's right and up axes
    Vector2 _mouse;
    Vector2 _aTL, _aTR, _aBL, _aBR, _aOrb; // panel-mode corner anchors
    /// <summary>
    /// While this is set, KeepBoxes always takes the fresh box for every panel.
    /// </summary>
    string _dragId;
    /// <summary>
    /// Set only when the craft's screen projection falls inside the view; _craftSeen records
    /// whether that happened this frame.
    /// </summary>
    Vector2 _craftAt;
    bool _craftSeen;
    bool _snapHold;
    float _snapT;
    string _plateKey;
    public bool StockStaging;
    /// <summary>
    /// _rs is the sphere radius in pixels, _ts the text scale, and _w and _h the view size.
    /// </summary>
    float _rs, _ts, _w, _h;
    /// <summary>
    /// True when the sphere follows the craft on screen. It is false in panel mode, in map view, or
    /// when the projection fails or falls far off the view.
    /// </summary>
    bool _attached;
    double3 _r, _u, _f;
    doubleQuat _helm2Cce, _nb2Cce;
    double _clock;
    /// <summary>
    /// _cSmooth is the damped centre; _cHeld is the whole-pixel centre that Hold returns.
    /// </summary>
    Vector2 _cSmooth, _cHeld;
    float _rsHeld;
    float _dt;
    float _ts0;
    /// <summary>
    /// When false, the next Hold call snaps to its input instead of easing toward it.
    /// </summary>
    bool _heldOk;

    bool _hitOnTop;
    bool _bottomStraight;
    /// <summary>
    /// Screen height reserved at the top of the view for the menu bar, clamped to 0..80 px.
    /// </summary>
    float _top;
    /// <summary>Debug option: draws the outlines of the part mask.</summary>
    public bool ShowMask;
    const float MeterX = 102;
    const float MeterLen = 203, MeterGY = 76, MeterRadY = 29;

    int _crewSel;
    KittenRosterEntryData _seatPick;
    string _tip;
    bool _menuShown;
    bool _panelsListed;
    bool _navHot;
    Chrome.Spot _navBarBox;
    int _crewAlert;
    const float NavBarThin = 6.6f, NavBarWing = 15.1f, NavBarWingLen = 63f, NavBarShoulder = 14.8f, NavBarClear = 10f, NavBarSize = 1.3f;
    const double BeltDeg = 4;
    public bool ForceFlight;
    Vector2 _aFly;
    float _flyHeight;
    const float FlyWidth = 172f;
    Vector2 _aTop;
    const float GlanceWidth = 760, GlanceHeight = 68;
    static bool _stallLooked;
    static System.Reflection.MethodInfo _stallShare;
    int _stall;
    static bool _holdLooked;
    static System.Reflection.FieldInfo _holdOn, _holdHeading, _holdClimb;
    static System.Reflection.MethodInfo _holdFlies;
    static bool _gearLooked;
    static System.Reflection.MethodInfo _gearList, _gearAnyUp, _gearSet;
    /// <summary>
    /// Cleared at the start of every Draw, so it only ever holds this frame's hits.
    /// </summary>
    public IReadOnlyList<Hit> Hits => _hits;

    void Plate(string key)
    {
        // Closes any plate still open, so its bounds go to the right key before a new one starts.
        PlateEnd();
        if (key != "nav" && _boxes.TryGetValue(key, out var b))
            Frame(key, b.Item1, b.Item2, new Vector2(10, 7) * _ts0);
        Measure(key);
    }
    void Measure(string key)
    {
        PlateEnd();
        // Resetting the bounds makes PlateEnd see only what is drawn after this call.
        _p.ResetBounds();
        _plateKey = key;
    }
    void PlateEnd()
    {
        var k = _plateKey;
        // The key is cleared before the check, so a second PlateEnd in a row does nothing.
        _plateKey = null;
        if (k == null || !_p.HasBounds)
            return;
        Include(k, _p.BoundsMin, _p.BoundsMax);
    }
    void Include(string key, Vector2 min, Vector2 max)
    {
        // Bounds measured for the same key more than once in a frame are joined. For example,
        // (0,0)-(10,10) joined with (5,5)-(20,8) gives (0,0)-(20,10).
        if (_boxNow.TryGetValue(key, out var old))
        {
            min = Vector2.Min(min, old.Item1);
            max = Vector2.Max(max, old.Item2);
        }
        _boxNow[key] = (min, max);
    }
    void KeepBoxes()
    {
        PlateEnd();
        if (Alerts.CrewBox is { } cb)
        {
            // The crew alert box is added to "tl" only if that panel drew something this frame.
            if (_boxNow.ContainsKey("tl")) Include("tl", cb.Item1, cb.Item2);
        }
        for (int i = 0; i < PlateKeys.Length; i++)
        {
            var k = PlateKeys[i];
            // A panel that drew nothing this frame loses its kept box.
            if (!_boxNow.TryGetValue(k, out var fresh))
            {
                _boxes.Remove(k);
                continue;
            }
            // A kept box can be held back only if no refresh was asked for, nothing is being
            // dragged and names are not forced on.
            if (!_refresh.Contains(k) && _boxes.TryGetValue(k, out var old)
                && _dragId == null && !Settings.NamesShown && !ForceNames)
            {
                // Padding around the kept box and its frame.
                var pad = new Vector2(14, 12) * _ts0;
                // With _ts0 = 1 the pad is 14x12. For an old box of (100,100)-(200,150), a pointer
                // at x = 214 still counts as over the box and one at x = 215 does not.
                bool gone = _mouse.X < old.Item1.X - pad.X || _mouse.X > old.Item2.X + pad.X
                    || _mouse.Y < old.Item1.Y - pad.Y || _mouse.Y > old.Item2.Y + pad.Y;
                if (_frames.TryGetValue(k, out var fb)
                    && _mouse.X >= fb.Item1.X - pad.X && _mouse.X <= fb.Item2.X + pad.X
                    && _mouse.Y >= fb.Item1.Y - pad.Y && _mouse.Y <= fb.Item2.Y + pad.Y)
                    gone = false;
                // A box keeps last frame's size while the pointer is over it,
                // its frame or its zone.
                if (_zone == k || (k == "nav" && _zone is "left" or "right" or "top" or "bottom"))
                    gone = false;
                if (!gone) continue;
            }
            // Otherwise the fresh bounds replace the kept box.
            _boxes[k] = fresh;
        }
        // Both sets are emptied so that next frame's measuring starts from nothing.
        _boxNow.Clear();
        _refresh.Clear();
    }

    /// <summary>
    /// There is always at least one row. A heading row is added when there are events and names are
    /// shown, so 3 events give 4 rows and 0 events give 1.
    /// </summary>
    int EventRows => Math.Max(1,
        _events.Count + (_events.Count > 0 && (Settings.NamesShown || ForceNames) ? 1 : 0));

    bool Show(string zone) => Settings.NamesShown || ForceNames || _zone == zone;
    /// <summary>
    /// True when names are forced on, or the pointer is within 24 px times the text scale of the
    /// point.
    /// </summary>
    bool Near(Vector2 p) => Settings.NamesShown || ForceNames
        || Vector2.Distance(p, _mouse) < 24 * _ts;

    static float2 F(Vector2 v) => new(v.X, v.Y);
    static Vector2 V(float2 v) => new(v.X, v.Y);

    public void Draw(double dt)
    {
        Chrome.Outline = Settings.BarOutline;
        _hits.Clear();
        _late.Clear();
        _marks.Clear();
        Diagnostics = "";
        _hitOnTop = false;
        // dt is clamped to 0..0.25 s, so a long stall moves the clock forward by at most a quarter
        // second.
        _clock += Math.Clamp(dt, 0, 0.25);
        _dt = (float)Math.Clamp(dt, 0, 0.25);
        var v = Program.ControlledVehicle;
        // The lists are cleared before these early returns, so a skipped frame leaves no stale
        // hits or marks behind.
        if (v == null || v.IsDisposed || Program.Editor != null) return;
        var vp = Program.MainViewport;
        if (vp == null) return;
        var cam = vp.GetCamera();
        if (cam == null) return;
        _w = (float)vp.Size.X;
        _h = (float)vp.Size.Y;
        if (_w < 480 || _h < 320) return;

        _v = v;
        _vpMin = new Vector2((float)vp.Position.X, (float)vp.Position.Y);
        _vpMax = _vpMin + new Vector2(_w, _h);
        // For example, a 1080 px view gives 1.0, 720 px gives 0.67 clamped to 0.8, and 2160 px
        // gives 2.0 clamped to 1.7, each then times the user scale.
        _ts = Math.Clamp(_h / 1080f, 0.8f, 1.7f) * Settings.Scale;
        _ts0 = _ts;
        _mouse = V(ImGui.GetMousePos());
        // The reserved top is the main viewport's work area below the view's top edge, at least
        // one frame height plus 2 px, and clamped to 0..80.
        _top = Math.Clamp(MathF.Max(
            ImGui.GetMainViewport().WorkPos.Y - _vpMin.Y,
            ImGui.GetFrameHeight() + 2), 0, 80);

        _p.Begin(ImGui.GetBackgroundDrawList(ImGui.GetMainViewport()));
        // The draw list is full screen; without this, content sticks out
        // past the view.
        var dl = _p.Dl;
        var clipMin = F(_vpMin);
        var clipMax = F(_vpMax);
        dl.PushClipRect(ref clipMin, ref clipMax, false);
        try
        {
            // These quaternions are set before SetupSphere, which reads _helm2Cce when the sphere
            // is parked.
            _helm2Cce = v.GetHelm2Cce();
            _nb2Cce = doubleQuat.Concatenate(v.NavBallData.Navball2Helm, _helm2Cce);
            SetupSphere(cam, vp.Mode == CameraMode.Map);
            PlaceCorners();
            _zone = ZoneAt(_mouse);
            _navHot = NavHot();
            _frames.Clear();
            _tip = null;
            // The counter resets to zero rather than subtracting, so Gather and the crew alert run
            // at most four times a second.
            _sinceSlow += Math.Clamp(dt, 0, 0.25);
            if (_sinceSlow >= 0.25)
            {
                _sinceSlow = 0;
                Guard("gather", Gather);
                Guard("crew alert", UpdateCrewAlert);
            }
            // Cleared so that anything drawn before the first Plate is not counted into a panel
            // box.
            _plateKey = null;
            if (Shown("nav"))
            {
                Guard("belts", Belts);
                // The rim circle is drawn with Under off; Under goes back on for the navball and
                // rim readouts.
                _p.Under = false;
                _p.Circle(_c, _rs, Ink, 0.5f, 0.6f, 0);
                _p.Under = true;
                Guard("navball", Navball);
                Guard("engine", RimLeft);
                Guard("tanks", RimRight);
                Guard("top", RimTop);
                Guard("controls", RimBottom);
            }
            else
            {
                // Hiding the nav sphere also closes its menus.
                MenuOpen = false;
                SettingsOpen = false;
            }
            // Closes the last rim plate before the corner panels start.
            PlateEnd();
            Guard("corners", Corners);
            Guard("crew", Crew);
            Guard("orbit", OrbitPanel);
            Guard("flight", FlightPanel);
            Guard("glance", Glance);
            Guard("buttons", Buttons);
            if (ShowMask)
            {
                // Each outline is drawn closed: the modulo joins the last point back to the first.
                foreach (var (outline, _, _) in _mask)
                    for (int i = 0; i < outline.Length; i++)
                        _p.Line(outline[i], outline[(i + 1) % outline.Length], Warn, 0.6f, 0);
            }
            // Late text draws last; each block is pushed down below blocks
            // already placed, up to five times.
            var said = new List<(Vector2 min, Vector2 max)>();
            // Example: a two-row block at y = 100 with _ts = 1 spans y 92..124. A second block at
            // the same spot overlaps it and moves to 124 + 9 = 133. After five moves a block is
            // drawn where it last landed, and it is not added to the placed list.
            foreach (var (from, anchor, anchorX, rows) in _late)
            {
                float wide = 0, tall = rows.Length * 16 * _ts;
                foreach (var (l, _, r) in rows) wide = MathF.Max(wide, _p.TextWidth(l, r * _ts));
                var at = from;
                for (int go = 0; go < 5; go++)
                {
                    // anchorX shifts the box left by that fraction of its width, plus a 3 px
                    // margin on each side.
                    var lo = new Vector2(at.X - wide * anchorX - 3, at.Y - 8 * _ts);
                    var hi = lo + new Vector2(wide + 6, tall);
                    float down = float.NaN;
                    foreach (var box in said)
                        if (lo.X < box.max.X && hi.X > box.min.X
                            && lo.Y < box.max.Y && hi.Y > box.min.Y)
                        { down = box.max.Y + 9 * _ts; break; }
                    if (float.IsNaN(down)) { said.Add((lo, hi)); break; }
                    at.Y = down;
                }
                for (int i = 0; i < rows.Length; i++)
                    _p.Text(at + new Vector2(0, i * 16 * _ts), rows[i].Item1,
                        rows[i].Item2, anchor, rows[i].Item3 * _ts, anchorX);
            }
            Guard("panel menu", DrawPanelMenu);
            DrawTip();
            KeepBoxes();
        }
        finally { _p.Dl.PopClipRect(); }
        // The menu and interaction run after the clip is popped, so they are not cut to the view.
        Guard("menu", DrawMenu);
        Guard("interact", Interact);

        // InvariantCulture keeps the decimal separator the same on every locale.
        Diagnostics = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"centre {_c.X - _vpMin.X:F0},{_c.Y - _vpMin.Y:F0} radius {_rs:F0} px, "
            + $"{(_attached ? "on the craft" : Settings.Panels ? "a panel" : "pinned")}, "
            + $"view {_w:F0}x{_h:F0}, text scale {_ts:F2}, "
            + $"frame {v.NavBallData.Frame}, marks {_marks.Count}, mask {_mask.Count} parts, "
            + $"tanks {_tankRows.Count}, stages {_stages.Count}, events {_events.Count}, "
            + $"dose {_doseMsvH:G3} mSv/h, hits {_hits.Count}, zone '{_zone}'");
    }

    /// <summary>
    /// Runs one part of the frame on its own: a throw in one part is
    /// logged once and the rest of the frame keeps going.
    /// </summary>
    static void Guard(string what, Action draw)
    {
        try
        {
            draw();
        }
        catch (Exception ex)
        {
            Log.ErrorOnce(what, ex);
        }
    }

    // --- Sphere parameters: centre, screen scale, orientation ------------

    void SetupSphere(Camera cam, bool map)
    {
        bool vessel = Settings.VehicleScale;
        // Example: a mean radius of 10 m with vehicle scale off gives R = 14.5 m.
        double R = Math.Max(0.5, _v.MeanRadius)
            * (vessel ? VehicleSphereScale : SphereScale); // sphere radius
        var focusEgo = cam.GetPositionEgo(_v);
        double range = focusEgo.Length();
        // For a 1920x1080 view at _ts = 1 with vehicle scale off, rStock = min(324, 591.7) = 324
        // and rMax = min(324, 84) = 84.
        float rStock = vessel ? 0.46f * MathF.Min(_w, _h - _top)
            : MathF.Min(0.3f * MathF.Min(_w, _h), (_w * 0.5f - 250 * _ts) / 1.2f);
        float rMax = MathF.Min(rStock, (vessel ? 56 : 84) * _ts);
        _mask.Clear();
        // Attaching needs panel mode off, no map view, and a finite camera range above 1 mm.
        _attached = !Settings.Panels && !map && range > 0.001
            && double.IsFinite(range);
        double3 fwd = _attached
            ? focusEgo / range                 // axes pin to the craft
            : cam.GetForwardEcl();
        // If the forward and camera-up directions are parallel, the cross product vanishes and the
        // camera's right axis is used instead; up is then rebuilt at right angles to both.
        double3 right = double3.Cross(fwd, cam.GetUpEcl());
        right = right.Length() < 1e-9 ? cam.GetRightEcl() : Double3Ex.Normalized(right);
        double3 up = double3.Cross(right, fwd);
        // Screen directions of those axes: the ball must back the part
        // cloud you see, whatever the camera does with the view.
        _sR = new Vector2(1, 0); _sU = new Vector2(0, -1);
        float l = 0;
        Vector2 @as = default;
        _craftSeen = false;
        // The craft's screen point is recorded whether or not the sphere attaches.
        if (!map && range > 0.001 && double.IsFinite(range))
        {
            var p = _vpMin + V(cam.EgoToScreen(focusEgo, true));
            if (float.IsFinite(p.X) && float.IsFinite(p.Y)
                && p.X >= _vpMin.X && p.X <= _vpMax.X && p.Y >= _vpMin.Y && p.Y <= _vpMax.Y)
            {
                _craftAt = p;
                _craftSeen = true;
            }
        }
        if (_attached)
        {
            // Points 2% of the range along up and right are projected to get the screen axis
            // directions and the pixels per metre.
            var ctr = V(cam.EgoToScreen(focusEgo, true));
            const double step = 0.02;
            var tu = V(cam.EgoToScreen(focusEgo + up * (range * step), false)) - ctr;
            var tr = V(cam.EgoToScreen(focusEgo + right * (range * step), false)) - ctr;
            float lu = tu.Length(), lr = tr.Length();
            if (!float.IsFinite(ctr.X) || !float.IsFinite(ctr.Y)
                || !(lu > 0.001f) || !(lr > 0.001f))
                _attached = false;
            else
            {
                _sU = tu / lu;
                _sR = tr / lr;
                // l is the apparent screen radius of a sphere of radius R at that range. For range
                // 100 and R 14.5 the factor is 100/98.94 = 1.011, so at 5 px/m, l = 73.3. Inside
                // 1.02 R, l becomes MaxValue and the clamp below brings it down to rStock.
                double scrPerM = lr / (range * step);
                l = range > R * 1.02
                    ? (float)(scrPerM * R * range / Math.Sqrt(range * range - R * R))
                    : float.MaxValue;
                @as = _vpMin + ctr;
                // A centre more than 40 px outside the view drops back to the parked layout.
                if (@as.X < _vpMin.X - 40 || @as.X > _vpMax.X + 40
                    || @as.Y < _vpMin.Y - 40 || @as.Y > _vpMax.Y + 40)
                    _attached = false;
            }
        }
        if (_attached)
        {
            // rMax is never above rStock, so the inner clamp is well formed. The result is then
            // scaled, bounded to 40*_ts..0.46 of the free view, and snapped by HoldRadius.
            _rs = HoldRadius(Math.Clamp(
                Math.Clamp(l, rMax, rStock) * Settings.CraftScale,
                40 * _ts, 0.46f * MathF.Min(_w, _h - _top)));
            // Keep room around the ball for the rim readouts.
            float margin = _rs * 1.2f + 190 * _ts,
                vMargin = _rs * 1.1f + 60 * _ts;
            // Example: _rs = 84 at _ts = 1 gives a margin of 290.8, so on a 1920 px view x is kept
            // 290.8 px from each side. If twice the margin does not fit, the centre is placed
            // mid-view.
            @as.X = margin * 2 < _w
                ? Math.Clamp(@as.X, _vpMin.X + margin, _vpMax.X - margin)
                : _vpMin.X + _w * 0.5f;
            @as.Y = vMargin * 2 + _top < _h
                ? Math.Clamp(@as.Y, _vpMin.Y + _top + vMargin, _vpMax.Y - vMargin)
                : _vpMin.Y + (_h + _top) * 0.5f;
            _c = Hold(@as);
            // The mask is built only when attached; it was cleared above, so the parked sphere has
            // an empty mask.
            BuildMask(cam, focusEgo);
        }
        else
        {
            _rs = Settings.Panels
                ? Math.Clamp(Settings.NavRadius * _ts, 50, 0.45f * MathF.Min(_w, _h))
                : MathF.Min(rStock, 150 * _ts) * Settings.CraftScale;
            // Example: _rs = 150, _ts = 1 and _h = 1080 give a y fraction of 1 - 242.5/1080, which
            // puts the centre about 838 px down, centred across.
            var corner = new Vector2(0.5f, 1 - (_rs * 1.15f + 70 * _ts) / _h);
            var at = Settings.Panels ? Settings.Place("nav") ?? corner : corner;
            _c = _vpMin + new Vector2(
                MathF.Round(at.X * _w), MathF.Round(at.Y * _h));
            // Clearing the held state makes the next attached frame snap straight to its spot
            // instead of easing from the parked position.
            _heldOk = false;
            _rsHeld = 0;
            // A parked centre: axes straight from the helm frame.
            fwd = -Double3Ex.Normalized(Double3Ex.Transform(double3.UnitX, _helm2Cce));
            right = Double3Ex.Normalized(Double3Ex.Transform(double3.UnitY, _helm2Cce));
            up = Double3Ex.Normalized(Double3Ex.Transform(-double3.UnitZ, _helm2Cce));
            _sR = new Vector2(1, 0);
            _sU = new Vector2(0, -1);
        }
        _f = fwd; _r = right; _u = up;
    }

    /// <summary>Smooths the centre and holds it on whole pixels until it moves by more than 0.75 px.</summary>
    Vector2 Hold(Vector2 c)
    {
        // A jump resets; small moves are damped.
        if (!_heldOk || Vector2.Distance(c, _cSmooth) > 6)
            _cSmooth = c;
        else
            _cSmooth += (c - _cSmooth) * Math.Clamp(_dt * 12f, 0, 1);
        // Each axis is held on its own. With _cHeld.X = 100, a smoothed 100.7 stays at 100 and
        // 100.8 jumps to 101. Damping at 60 fps closes 20% of the gap per frame, and a move of
        // over 6 px resets it.
        if (!_heldOk || MathF.Abs(_cSmooth.X - _cHeld.X) > 0.75f)
            _cHeld.X = MathF.Round(_cSmooth.X);
        if (!_heldOk || MathF.Abs(_cSmooth.Y - _cHeld.Y) > 0.75f)
            _cHeld.Y = MathF.Round(_cSmooth.Y);
        _heldOk = true;
        return _cHeld;
    }
    float HoldRadius(float r)
    {
        // A held radius of zero, which parked mode sets, forces a snap on the next call.
        if (_rsHeld <= 0 || MathF.Abs(r - _rsHeld) > 0.75f)
            _rsHeld = MathF.Round(r);
        return _rsHeld;
    }

    /// <summary>
    /// The mask: the convex screen outline of every part's bounding box,
    /// at most 500 of them.
    /// </summary>
    void BuildMask(Camera cam, double3 cEgo)
    {
        // This matrix carries part boxes from assembly space into the camera-relative space around
        // cEgo.
        var asmbToEgo = _v.GetMatrixAsmb2Ego(cEgo);
        var parts = _v.Parts.Parts;
        Span<Vector2> pts = stackalloc Vector2[8];
        // The 500-outline cap is checked before each part is added.
        for (int i = 0; i < parts.Length && _mask.Count < 500; i++)
        {
            var (min, max) = parts[i].BoundingBoxVehicleAsmb;
            // Any NaN or infinity makes the sum non-finite, a sum over 1e7 is rejected, and flat
            // or inverted boxes are skipped.
            double bad = min.X + min.Y + min.Z + max.X + max.Y + max.Z;
            if (!double.IsFinite(bad) || Math.Abs(bad) > 1e7
                || max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z)
                continue;
            bool ok = true;
            var lo = new Vector2(float.MaxValue);
            var hi = new Vector2(float.MinValue);
            for (int c = 0; c < 8 && ok; c++)
            {
                // The bits of c choose min or max on each axis. For example, c = 5 (binary 101)
                // gives (max.X, min.Y, max.Z).
                var corner = new double3(
                    (c & 1) == 0 ? min.X : max.X,
                    (c & 2) == 0 ? min.Y : max.Y,
                    (c & 4) == 0 ? min.Z : max.Z);
                var q = V(cam.EgoToScreen(
                    Double3Ex.Transform(corner, asmbToEgo), true));
                // One corner that does not project to a finite point drops the whole part.
                if (!float.IsFinite(q.X) || !float.IsFinite(q.Y))
                {
                    ok = false;
                    break;
                }
                pts[c] = _vpMin + q;
                lo = Vector2.Min(lo, pts[c]);
                hi = Vector2.Max(hi, pts[c]);
            }
            // Outlines narrower or shorter than 2 px are skipped.
            if (!ok || hi.X - lo.X < 2 || hi.Y - lo.Y < 2)
                continue;
            _mask.Add((ConvexHull(pts), lo, hi));
        }
    }
    static Vector2[] ConvexHull(Span<Vector2> points)
    {
        var pts = points.ToArray();
        // Points are sorted by X, then by Y, for a monotone-chain hull: a lower chain, then an
        // upper one.
        Array.Sort(pts, (a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        float Cross(Vector2 o, Vector2 a, Vector2 b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        // A hull never needs more than twice the input length, so this buffer is large enough.
        var hull = new Vector2[pts.Length * 2];
        int k = 0;
        for (int i = 0; i < pts.Length; i++)
        {
            // Turns with a cross product of zero or less are popped, so collinear points are
            // dropped as well.
            while (k >= 2 && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0)
                k--;
            hull[k++] = pts[i];
        }
        // t marks where the upper chain starts, so its pops never eat into the lower chain.
        int t = k + 1;
        for (int i = pts.Length - 2; i >= 0; i--)
        {
            while (k >= t && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0)
                k--;
            hull[k++] = pts[i];
        }
        // The last point repeats the first, so it is trimmed; at least one point is always kept.
        return hull.AsSpan(0, Math.Max(1, k - 1)).ToArray();
    }

    /// <summary>
    /// Whether a screen point falls inside any part outline: a bounds test,
    /// then a convex point test.
    /// </summary>
    bool InMask(Vector2 q)
    {
        foreach (var (o, min, max) in _mask)
        {
            // A cheap bounds test comes before the per-edge test.
            if (q.X < min.X || q.X > max.X || q.Y < min.Y || q.Y > max.Y)
                continue;
            // Outlines with fewer than three points enclose no area.
            if (o.Length < 3)
                continue;
            bool inside = true;
            for (int i = 0; i < o.Length && inside; i++)
            {
                var a = o[i];
                var b = o[(i + 1) % o.Length];
                // The point must lie on the same side of every edge that the hull's turn direction
                // keeps. A point exactly on an edge counts as inside.
                if ((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X) < 0)
                    inside = false;
            }
            if (inside) return true;
        }
        return false;
    }

    /// <summary>Whether a point on the far side of the ball is covered by the part mask.</summary>
    bool Hidden(Vector2 q, float depth)
    {
        // Only an attached sphere with a mask hides anything, and only for depth above 0.03.
        return _attached && depth > 0.03f && _mask.Count > 0 && InMask(q);
    }

    /// <summary>
    /// A dashed line. When it lies on the far side of an attached ball,
    /// dashes over the part mask are left out.
    /// </summary>
    void DashOut(Vector2 a, Vector2 b, Rgb col, float alpha, float on, float off, bool far)
    {
        // Near-side lines, the parked sphere and an empty mask all get a plain dashed line.
        if (!far || !_attached || _mask.Count == 0)
        {
            _p.Dash(a, b, col, alpha, on, off, 0);
            return;
        }
        // Dash by dash: one whose middle falls on a part is skipped.
        float len = Vector2.Distance(a, b);
        if (len < 0.5f)
            return;
        var d = (b - a) / len;
        // Example: len 20 with on 4 and off 3 gives dashes at t = 0, 7 and 14, the last running
        // 14..18; t = 21 ends the loop.
        for (float t = 0; t < len; t += on + off)
        {
            var p = a + d * t;
            var q = a + d * MathF.Min(len, t + on);
            if (!InMask((p + q) * 0.5f))
                _p.Line(p, q, col, alpha, 0);
        }
    }

    // --- Corner placement -------------------------------------------------

    /// <summary>Corner anchors: saved panel placements, or the default corners.</summary>
    void PlaceCorners()
    {
        Vector2 At(string key, Vector2 corner)
        {
            // Saved placements are fractions of the view. For example, (0.5, 0.25) on a 1920x1080
            // view gives an offset of (960, 270).
            if (Settings.Place(key) is Vector2 p)
                return _vpMin + new Vector2(p.X * _w, p.Y * _h);
            return corner;
        }
        // The edge inset grows with text scale but never drops below 14 px.
        float inset = MathF.Max(14, 22 * _ts);
        _aTL = At("tl", _vpMin + new Vector2(inset, _top + 45 * _ts));
        _aTR = At("tr", new Vector2(_vpMax.X - inset, _vpMin.Y + _top + 80 * _ts));
        _aBL = At("bl", new Vector2(_vpMin.X + inset, _vpMax.Y - inset));
        _aBR = At("br", new Vector2(_vpMax.X - inset - 46 * _ts, _vpMax.Y - inset));
        _aFly = At("fly", new Vector2(_vpMax.X - inset - 178 * _ts,
            _vpMin.Y + _top + (_h - _top) * 0.5f - 130 * _ts));
        _aTop = At("top", new Vector2(_vpMin.X + _w * 0.5f, _vpMin.Y + _top + 32 * _ts));
        _aOrb = At("orb", new Vector2(_vpMin.X + inset,
            _vpMin.Y + _top + (_h - _top) * 0.5f - FlyWidth * _ts));
    }

    // --- Glyphs: little boxes, square inside, unit local vertices ---------

    /// <summary>A reset arrow in a box.</summary>
    static Glyph MakeReset()
    {
        // A ring arc with an arrow head: the one shape that says put it back.
        var v = new List<float>();
        var e = new List<int>();
        // The arc sweeps from 100 to 385 degrees, so it leaves a 75-degree gap; 29 vertices are
        // joined by 28 edges.
        const float rad = 0.36f, a0 = 100f, a1 = 385f;
        for (int i = 0; i <= 28; i++)
        {
            float a = (a0 + (a1 - a0) * i / 28f) * Deg;
            v.Add(0.5f + rad * MathF.Cos(a));
            v.Add(0.5f + rad * MathF.Sin(a));
            if (i > 0) { e.Add(i - 1); e.Add(i); }
        }
        // Arrow head at the end of the arc.
        float ahead = a1 * Deg;
        var tip = new Vector2(0.5f + rad * MathF.Cos(ahead), 0.5f + rad * MathF.Sin(ahead));
        var n = new Vector2(MathF.Cos(ahead), MathF.Sin(ahead));            // outward
        var y = new Vector2(-MathF.Sin(ahead), MathF.Cos(ahead));           // along the arc
        // The barb sits 0.2 along the arc past the tip, and p and m sit 0.15 outward and inward of
        // it, making a triangle.
        var barb = tip + y * 0.2f;
        var p = tip + n * 0.15f;
        var m = tip - n * 0.15f;
        // The three head vertices follow the 29 arc vertices at indices 29..31 and form one filled
        // face.
        int at = 29;
        v.AddRange(new[] { barb.X, barb.Y, p.X, p.Y, m.X, m.Y });
        return Boxed(0.9325f, v.ToArray(), e.ToArray(), new[] { new[] { at, at + 1, at + 2 } });
    }

    static Glyph Boxed(float left, float[] uv, int[] edges, int[][] faces)
    {
        var v = new float[uv.Length];
        // Unit coordinates map into a 0.0675-wide square: x runs from left to left + 0.0675 and y
        // from -1 to -0.9325. With left = 0.9325 the box ends at x = 1.
        for (int i = 0; i + 1 < uv.Length; i += 2)
        {
            v[i] = left + uv[i] * 0.0675f;
            v[i + 1] = -1 + uv[i + 1] * 0.0675f;
        }
        return new Glyph(v, edges, faces);
    }
}
