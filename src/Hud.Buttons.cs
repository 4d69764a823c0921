/*
 * Draws the HUD's clickable controls and the navball's planet backing, and does the orbit math the
 * panels use. Each button paints onto the draw list in _p and adds a Hit rectangle with its action
 * to _hits. DrawOff clears _hits, adds its one "on" button, then runs Interact through Guard. _ts0
 * holds the frame's base scale; panels multiply _ts by their own PanelScale and set it back to
 * _ts0 when done. Pt, Seg and Nav project unit directions onto the ball circle of radius _rs at _c
 * through the basis _r, _u, _f and the screen axes _sR, _sU.
 */
using System;
using System.Globalization;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

sealed partial class Hud
{
    /// <summary>A glyph button drawn from its outline points; hovering shows its name.</summary>
    unsafe void Button(string id, Glyph g, Vector2 corner, float unit, Rgb col, string name, Action act, Action<Vector2> drag,
        bool lit = false, float nameAlign = 0.5f, float width = 0f, Vector2? nameAt = null)
    {
        // V holds x,y pairs, so the point count is half its length; the indices in F and E refer
        // into pts.
        int n = g.V.Length / 2;
        Span<Vector2> pts = stackalloc Vector2[n];
        var lo = new Vector2(float.MaxValue);
        var hi = new Vector2(float.MinValue);
        for (int i = 0; i < n; i++)
        {
            // x is shifted by -1 and y is negated and shifted by +1, so glyph point (1,-1) lands
            // exactly on corner and larger y goes up the screen.
            pts[i] = corner + new Vector2(g.V[2 * i] - 1f, -(g.V[2 * i + 1] + 1f)) * unit;
            lo = Vector2.Min(lo, pts[i]);
            hi = Vector2.Max(hi, pts[i]);
        }
        var mid = (lo + hi) * 0.5f;
        // The hit box is the glyph's bounds plus 2 scaled px of padding, and at least 8 scaled px
        // per side, so a tiny glyph still gets a 16×16 target at scale 1.
        var half = Vector2.Max((hi - lo) * 0.5f + new Vector2(2f, 2f) * _ts0, new Vector2(8f, 8f) * _ts0);
        // While this button's id is being dragged it stays hovered, even after the mouse leaves
        // its box.
        bool hover = _dragId == id || (MathF.Abs(_mouse.X - mid.X) <= half.X && MathF.Abs(_mouse.Y - mid.Y) <= half.Y);
        float alpha = hover | lit ? 1f : 0.75f;
        // Each face is filled as a fan from its first point: face indices (a,b,c,d) give triangles
        // (a,b,c) and (a,c,d).
        foreach (int[] face in g.F)
            for (int q = 1; q + 1 < face.Length; q++)
                _p.Triangle(pts[face[0]], pts[face[q]], pts[face[q + 1]], col, alpha, true, 0f);
        // E holds index pairs; a trailing unpaired entry is ignored.
        for (int i = 0; i + 1 < g.E.Length; i += 2)
            _p.Line(pts[g.E[i]], pts[g.E[i + 1]], col, alpha, width);
        if (hover && nameAt.HasValue)
            _p.Text(nameAt.Value, name, col, 1f, 10f * _ts0, 1f);
        else if (hover)
            _p.Text(new Vector2(nameAlign >= 1f ? mid.X + half.X : mid.X, mid.Y - half.Y - 9f * _ts0), name, col, 1f, 10f * _ts0, nameAlign);
        // A null act becomes an empty action, so the hit always has something to call.
        _hits.Add(new Hit(id, mid - half, mid + half, act ?? (() => { }), drag, false));
    }

    /// <summary>Held onto the craft's own spot while moving the panels, puts them back on the craft.</summary>
    void SnapBack()
    {
        // Outside a drag of the move button the timer resets and re-arms, so the countdown only
        // runs during a drag.
        if (_dragId != "btn:move")
        {
            _snapArmed = true;
            _snapT = 0f;
            return;
        }
        // With panels off or no craft spot seen, the timer is cleared but the arming is left as it
        // was.
        if (!Settings.Panels || !_craftSeen)
        {
            _snapT = 0f;
            return;
        }
        // For example, _rs 200 and _ts 1 give max(90, 60) = 90 px.
        float reach = MathF.Max(0.45f * _rs, 60f * _ts);
        // The negated test also treats a NaN distance as outside; leaving the circle re-arms and
        // restarts the count.
        if (!(Vector2.Distance(_c, _craftAt) < reach))
        {
            _snapArmed = true;
            _snapT = 0f;
        }
        else if (_snapArmed)
        {
            // Frame time is capped at 0.1 s so a stalled frame cannot jump the countdown forward.
            _snapT += Math.Clamp(ImGui.GetIO().DeltaTime, 0f, 0.1f);
        }
        bool holding = _snapT > 0f;
        _p.Circle(_craftAt, reach, BtnYellow, holding ? 0.45f : 0.6f, 1.2f, 0);
        var label = _craftAt - new Vector2(0f, reach + 12f * _ts);
        if (!holding)
        {
            _p.Text(label, "HOLD HERE TO SNAP BACK", BtnYellow, 0.8f, 10f * _ts, 0.5f);
            return;
        }
        // A full hold is 2 s: _snapT 0.5 gives done 0.25, a quarter of the ring.
        float done = Math.Clamp(_snapT / 2f, 0f, 1f);
        float band = 25f * _ts;
        float ring = _rs * 1.03f + band * 0.5f;
        _p.Circle(_c, ring, BtnYellow, 0.18f, band, 0);
        _p.Arc(_c, ring, -MathF.PI / 2f, -MathF.PI / 2f + MathF.Tau * done, BtnYellow, 1f, band);
        // Invariant culture keeps the decimal point the same in every locale.
        string left = Math.Max(0f, 2f - _snapT).ToString("F1", CultureInfo.InvariantCulture);
        _p.Text(_c - new Vector2(0f, _rs * 1.03f + band + 22f * _ts), "SNAPPING BACK TO CRAFT  " + left, BtnYellow, 1f, 15f * _ts, 0.5f);
        if (_snapT < 2f) return;
        // After 2 s of holding, panel mode is switched off and saved, the drag ends, and the timer
        // clears.
        Settings.Panels = false;
        Settings.Save();
        _dragId = null;
        _snapHold = true;
        _snapT = 0f;
    }

    void Buttons()
    {
        // Buttons draw at the base scale whatever a panel left in _ts.
        _ts = _ts0;
        SnapBack();
        if (Open("nav"))
        {
            // The unit never falls below 135 scaled px, so a small ball still gets usable buttons.
            float unit = MathF.Max(_rs, 135f * _ts);
            var corner = _c + new Vector2(_rs, _rs) + new Vector2(0.17f, 0.15f) * unit;
            // Box turns a fraction along the row into an icon centre; plane at 0.6325 and rocket
            // at 0.5325 sit 0.1 unit apart.
            Vector2 Box(float left) => corner + new Vector2(left - 1f + 0.03375f, -0.03375f) * unit;
            IconButton("btn:plane", "fly", Box(0.6325f), 0.0675f * unit * 1.25f, Settings.Plane ? BtnPlane : Dim, "AIRPLANE", () =>
            {
                Settings.Plane = true;
                // Plane mode also puts the navball in the body's east-north-up frame; rocket mode
                // leaves the frame as it is.
                _v.SetNavBallFrame(VehicleReferenceFrame.EnuBody);
                Settings.Save();
            }, Settings.Plane);
            IconButton("btn:rocket", "rocket", Box(0.5325f), 0.0675f * unit * 1.25f, Settings.Plane ? Dim : BtnRocket, "ROCKET", () =>
            {
                Settings.Plane = false;
                Settings.Save();
            }, !Settings.Plane);
            Button("btn:settings", GlyphSettings, corner, unit, BtnMagenta, "SETTINGS", () =>
            {
                SettingsOpen = !SettingsOpen;
                // Opening settings closes the menu, so the two are never open together.
                if (SettingsOpen) MenuOpen = false;
            }, null, SettingsOpen);
        }
        var resetAt = _vpMax - new Vector2(10f, 8f) * _ts0;
        // Reset takes two clicks: the first stores _clock, and for the next 3 s the button is lit
        // and relabelled, and a second click resets.
        bool armed = _clock - _resetArmedAt < 3.0;
        Button("btn:reset", GlyphReset, resetAt, 600f * _ts0, BtnReset, armed ? "CLICK AGAIN TO RESET EVERY PANEL" : "RESET UI", () =>
        {
            if (_clock - _resetArmedAt >= 3.0)
            {
                _resetArmedAt = _clock;
                return;
            }
            // Pushing the armed time far into the past disarms at once, so the next click starts
            // over.
            _resetArmedAt = -1e9;
            Settings.ResetPanels();
            Settings.Panels = false;
            _snapArmed = true;
            Settings.Save();
            Log.Info("from its button: reset every place and size, navball back on the craft");
        }, null, armed, 1f, 3f * _ts0);
    }

    void IconButton(string id, string icon, Vector2 centre, float size, Rgb col, string name, Action act, bool lit)
    {
        // The same padded, at least 8 px box as the glyph button, but centred on the icon; it has
        // no drag and no hover latch.
        var half = Vector2.Max(new Vector2(size * 0.5f + 2f * _ts0), new Vector2(8f, 8f) * _ts0);
        bool hover = MathF.Abs(_mouse.X - centre.X) <= half.X && MathF.Abs(_mouse.Y - centre.Y) <= half.Y;
        Chrome.Icon(_p, icon, centre, size, col, hover | lit ? 1f : 0.75f, 0f, true, true);
        if (hover) _p.Text(new Vector2(centre.X, centre.Y - half.Y - 9f * _ts0), name, col, 1f, 10f * _ts0, 0.5f);
        _hits.Add(new Hit(id, centre - half, centre + half, act, null, false));
    }

    public void DrawOff()
    {
        // Last frame's hits are dropped first, so the early returns below leave nothing clickable.
        _hits.Clear();
        Diagnostics = "";
        var vp = Program.MainViewport;
        if (vp == null) return;
        _w = vp.Size.X;
        _h = vp.Size.Y;
        // Views smaller than 480×320 draw nothing.
        if (_w < 480 || _h < 320) return;
        _vpMin = new(vp.Position.X, vp.Position.Y);
        _vpMax = _vpMin + new Vector2(_w, _h);
        // Height over 1080 clamped to 0.8–1.7, times the user scale: 720 px gives 0.8 (0.667
        // clamped), 2160 gives 1.7 (2.0 clamped).
        _ts = Math.Clamp(_h / 1080f, 0.8f, 1.7f) * Settings.Scale;
        _ts0 = _ts;
        _mouse = V(ImGui.GetMousePos());
        _p.Begin(ImGui.GetForegroundDrawList(default));
        _hitOnTop = true;
        float unit = 200f * _ts;
        var corner = _vpMax - new Vector2(16f, 16f) * _ts + new Vector2(0.20340002f * unit, 0f);
        Button("btn:on", GlyphSettings, corner, unit, BtnMagenta, "SPATIAL HUD ON", () =>
        {
            Settings.Enabled = true;
            Settings.Save();
            Log.Info("from its button: on");
        }, null, false, 1f);
        Guard("interact", Interact);
    }

    /// <summary>The panel under this view point, by panel key ("tl", "orb", ...), a side of the navball, or "".</summary>
    string ZoneAt(Vector2 m)
    {
        // In tests m against a box given in unscaled px from anchor a, scaled by that panel's own
        // scale.
        bool In(Vector2 a, string key, float x0, float y0, float x1, float y1)
        {
            float s = _ts * Settings.PanelScale(key);
            return m.X >= a.X + x0 * s && m.X <= a.X + x1 * s && m.Y >= a.Y + y0 * s && m.Y <= a.Y + y1 * s;
        }
        if (m.X < _vpMin.X || m.Y < _vpMin.Y || m.X > _vpMax.X || m.Y > _vpMax.Y) return "";
        foreach (string key in ZoneKeys)
        {
            // Recorded panel frames are tried first, in ZoneKeys order, with 4 px of slack on each
            // side.
            if (_frames.TryGetValue(key, out var f) && m.X >= f.Item1.X - 4f && m.X <= f.Item2.X + 4f && m.Y >= f.Item1.Y - 4f && m.Y <= f.Item2.Y + 4f)
                return key;
        }
        if (Open("tl") && In(_aTL, "tl", -22f, -28f, 330f, 20f)) return "tl";
        if (Open("tr") && In(_aTR, "tr", -390f, -28f, 22f, 120f)) return "tr";
        // The fixed fallback boxes change with state: bl widens when there is crew, br grows
        // upward when stages are open.
        if (Open("bl") && In(_aBL, "bl", -22f, -110f, _crew.Count > 0 ? 520f : 330f, 22f)) return "bl";
        if (Open("br") && In(_aBR, "br", -380f, Settings.StagesOpen ? -175f : -40f, 22f, 22f)) return "br";
        if (Open("orb") && In(_aOrb, "orb", -8f, -14f, 144f, 368f)) return "orb";
        if (_flyHeight > 0f && In(_aFly, "fly", -8f, -16f, 180f, _flyHeight + 22f)) return "fly";
        if (!Open("nav")) return "";
        var d = m - _c;
        // Past 2.4 radii there is no zone; inside, left and right are tested before top and
        // bottom, so a corner point counts as a side, and the middle gives "".
        if (d.Length() > _rs * 2.4f) return "";
        if (d.X < -_rs * 0.85f) return "left";
        if (d.X > _rs * 0.85f) return "right";
        if (d.Y < -_rs * 0.85f) return "top";
        if (d.Y > _rs * 0.85f) return "bottom";
        return "";
    }

    void OrbitPanel()
    {
        if (!Shown("orb")) return;
        _ts = _ts0 * Settings.PanelScale("orb");
        Plate("orb");
        // finally ends the plate and restores the base scale even if the body throws.
        try { OrbitPanelBody(); }
        finally
        {
            PlateEnd();
            _ts = _ts0;
        }
    }

    /// <summary>Mean anomaly from true anomaly; the hyperbolic branch clamps the tanh argument short of ±1.</summary>
    static double MeanFromTrue(double ta, double e)
    {
        if (e < 1.0)
        {
            // The half-angle atan2 form gives the eccentric anomaly around the full circle;
            // Kepler's equation then gives M, and e = 0 returns ta unchanged.
            double ea = 2.0 * Math.Atan2(Math.Sqrt(1.0 - e) * Math.Sin(ta * 0.5), Math.Sqrt(1.0 + e) * Math.Cos(ta * 0.5));
            return ea - e * Math.Sin(ea);
        }
        // tanh(H/2) is clamped inside ±1 so Atanh stays finite beyond the asymptote; e = 1 lands
        // here with sh 0 and returns 0.
        double sh = Math.Clamp(Math.Sqrt((e - 1.0) / (e + 1.0)) * Math.Tan(ta * 0.5), -1.0 + 1e-9, 1.0 - 1e-9);
        double hh = 2.0 * Math.Atanh(sh);
        return e * Math.Sinh(hh) - hh;
    }

    /// <summary>True anomaly from mean anomaly, by Newton's method.</summary>
    static double TrueFromMean(double m, double e)
    {
        if (e < 1.0)
        {
            // M is wrapped to [-π, π] before iterating.
            m = Math.IEEERemainder(m, 2.0 * Math.PI);
            // Above e 0.8 Newton starts at ±π on the side of M, otherwise at M itself.
            double ea = e > 0.8 ? (m < 0.0 ? -Math.PI : Math.PI) : m;
            for (int i = 0; i < 40; i++)
            {
                double step = (ea - e * Math.Sin(ea) - m) / (1.0 - e * Math.Cos(ea));
                ea -= step;
                if (Math.Abs(step) < 1e-12) break;
            }
            return 2.0 * Math.Atan2(Math.Sqrt(1.0 + e) * Math.Sin(ea * 0.5), Math.Sqrt(1.0 - e) * Math.Cos(ea * 0.5));
        }
        // asinh(M/e) is the hyperbolic start; iteration stops at 40 steps or when a step is under
        // 1e-12.
        double hh = Math.Asinh(m / e);
        for (int i = 0; i < 40; i++)
        {
            double step = (e * Math.Sinh(hh) - hh - m) / (e * Math.Cosh(hh) - 1.0);
            hh -= step;
            if (Math.Abs(step) < 1e-12) break;
        }
        return 2.0 * Math.Atan(Math.Sqrt((e + 1.0) / (e - 1.0)) * Math.Tanh(hh * 0.5));
    }

    unsafe void Backing()
    {
        float rr = _rs * 1.02f;
        float alpha = Settings.NavBacking;
        // A backing opacity of 0.01 or less draws nothing.
        if (alpha <= 0.01f) return;
        IParentBody body = _v.Parent;
        if (body == null) return;
        double3 positionCci = _v.Orbit.StateVectors.PositionCci;
        double dist = positionCci.Length();          // craft to the body's centre
        double rb = body.MeanRadius;
        if (dist <= 1.0 || rb <= 1.0) return;

        double height = body.GetPhysicalAtmosphere()?.Height ?? 0.0;
        // 0 at the surface to 1 at the atmosphere top, then smoothstepped: a 70 km atmosphere at
        // 35 km gives 0.5 and a half-alpha sky; with no atmosphere it is 1 and no sky is drawn.
        double disc = height > 1.0 ? Math.Clamp((dist - rb) / height, 0.0, 1.0) : 1.0;
        disc = disc * disc * (3.0 - 2.0 * disc);     // smoothstep
        if (disc < 0.99) _p.Disc(_c, rr, BackSky, alpha * (float)(1.0 - disc));

        double3 dirCbi = positionCci / dist;
        double3 dirCce = Double3Ex.Transform(-dirCbi, body.GetCci2Cce());
        // dist = 2·rb gives 0.5, an angular radius of 30°.
        double sRad = Math.Clamp(rb / dist, 0.0, 1.0);   // sin of the planet's angular radius
        double cosRad = Math.Sqrt(1.0 - sRad * sRad);

        // (nx, ny) is the on-screen direction to the planet's centre; with the centre dead ahead
        // or behind it falls back to (1, 0).
        double side = double3.Dot(dirCce, _r), up = double3.Dot(dirCce, _u), fwd = -double3.Dot(dirCce, _f);
        double onSky = Math.Sqrt(side * side + up * up);
        double nx = onSky > 1e-9 ? side / onSky : 1, ny = onSky > 1e-9 ? up / onSky : 0;
        double nbLat = Math.Atan2(fwd, onSky);                 // latitude of the planet's centre
        double cl = Math.Cos(nbLat);
        // With the centre behind the ball plane the visible rim shrinks, and it reaches zero once
        // cl falls below cosRad, so nothing is drawn.
        double apparentSinRad = nbLat >= 0.0
            ? sRad
            : cl >= cosRad ? Math.Sqrt(1.0 - cosRad * cosRad / (cl * cl)) : 0.0;
        if (apparentSinRad < 1e-4) return;
        Span<Vector2> north = stackalloc Vector2[49], south = stackalloc Vector2[49];
        // 49 samples run across the rim from -π/2 to π/2, each giving a near and a far edge
        // clamped to the hemisphere, with the far edge never before the near one.
        for (int k = 0; k <= 48; k++)
        {
            double p = -Math.PI / 2.0 + Math.PI * k / 48.0;     // the rim's latitude
            double s = apparentSinRad * Math.Sin(p), cp = Math.Sqrt(Math.Max(0.0, 1.0 - s * s));
            double nLat = Math.Asin(cp > 1e-9 ? Math.Clamp(cosRad / cp, 0.0, 1.0) : 1.0), lo = Math.Clamp(nLat - nbLat, -Math.PI / 2, Math.PI / 2);
            double hi = Math.Clamp(Math.PI - nLat - nbLat, -Math.PI / 2, Math.PI / 2);
            if (hi < lo) hi = lo;
            double xN = cp * Math.Sin(lo), xS = cp * Math.Sin(hi);
            north[k] = P(xN);
            south[k] = P(xS);

            // P maps local x, along the direction to the centre, and s, across it, to screen
            // through _sR and _sU, scaled by rr.
            Vector2 P(double x) => _c + (_sR * (float)(x * nx - s * ny) + _sU * (float)(x * ny + s * nx)) * rr;
        }
        // North arc one way, south arc back: one loop.
        Span<Vector2> planet = stackalloc Vector2[96]; int dn = 0;
        // 49 north points plus south's 47 inner points fill exactly the 96 slots.
        for (int k = 0; k <= 48; k++) planet[dn++] = north[k];
        for (int k = 47; k >= 1; k--) planet[dn++] = south[k];
        _p.Fill(planet[..dn], BackGround, alpha);
    }

    // ---- projection onto the fitted ball circle -------------------------------------------------
    Vector2 Pt(double3 dir, out float depth, float k = 1f)
    {
        // depth is the direction's component along _f; k scales the projected radius.
        depth = (float)double3.Dot(dir, _f);
        return _c + (_sR * (float)double3.Dot(dir, _r) + _sU * (float)double3.Dot(dir, _u)) * (_rs * k);
    }

    static float Fade(float depth, float floor)
    {
        // Depth 0 gives 1 and depth 0.5 or more gives floor: floor 0.2 at depth 0.25 gives u 0.5
        // and 1 - 0.8·0.5 = 0.6.
        float u = Math.Clamp(depth / 0.5f, 0f, 1f); u = u * u * (3f - 2f * u);
        return 1f - (1f - floor) * u;
    }

    void Seg(double3 a, double3 b, Rgb col, float alpha, float floor = 0.2f, float width = 0)
    {
        var pa = Pt(a, out float da);
        var pb = Pt(b, out float db);
        // The whole segment is kept or dropped by Hidden at its midpoint.
        if (Hidden((pa + pb) * 0.5f, (da + db) * 0.5f)) return;
        _p.Line(pa, pb, col, alpha * Fade((da + db) * 0.5f, floor), width);
    }

    // ---- dots and arcs against the craft's own ball circle --------------------------------------
    double3 Nav(double headingDeg, double elevationDeg)
    {
        double h = headingDeg * DegD, el = elevationDeg * DegD;
        // Heading 0, elevation 0 gives (1, 0, 0) before the transform; positive elevation gives
        // negative z.
        return Double3Ex.Transform(new double3(Math.Cos(el) * Math.Cos(h), Math.Cos(el) * Math.Sin(h), -Math.Sin(el)), _nb2Cce);
    }

    static double3 Slerp(double3 a, double3 b, double angle, double t)
    {
        double sn = Math.Sin(angle);
        // When sin(angle) is under 1e-6 (angle near 0, or negative), a is returned unchanged.
        return sn < 1e-6 ? a : a * (Math.Sin((1.0 - t) * angle) / sn) + b * (Math.Sin(t * angle) / sn);
    }

    /// <summary>One fixed stroke, same shape at every size, so the list reads as signs.</summary>
    void Icon(Vector2 c, string kind, Rgb col, float a)
    {
        // The icon radius is a fixed 6 scaled px; an unknown kind draws nothing.
        float r = 6f * _ts;
        void L(float x1, float y1, float x2, float y2) => _p.Line(c + new Vector2(x1, y1) * r, c + new Vector2(x2, y2) * r, col, a, 1.1f);
        switch (kind)
        {
            case "pro": _p.Circle(c, r, col, a, 1.1f, 0); _p.Disc(c, 1.3f, col, a); L(0, -1, 0, -1.8f); L(-1, 0, -1.8f, 0); L(1, 0, 1.8f, 0); break;
            case "ret": _p.Circle(c, r, col, a, 1.1f, 0); L(-0.7f, -0.7f, 0.7f, 0.7f); L(-0.7f, 0.7f, 0.7f, -0.7f); break;
            case "nml": _p.Triangle(c + new Vector2(0f, -1.2f) * r, c + new Vector2(1.05f, 0.75f) * r, c + new Vector2(-1.05f, 0.75f) * r, col, a, false, 1.1f); _p.Disc(c, 1.3f, col, a); break;
            case "anml": _p.Triangle(c + new Vector2(0f, 1.2f) * r, c + new Vector2(1.05f, -0.75f) * r, c + new Vector2(-1.05f, -0.75f) * r, col, a, false, 1.1f); _p.Disc(c, 1.3f, col, a); break;
            case "rout": _p.Circle(c, r * 0.7f, col, a, 1.1f, 0); foreach (var (x, y) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) }) L(x * 0.5f, y * 0.5f, x * 1.05f, y * 1.05f); break;
            case "rin": _p.Circle(c, r, col, a, 1.1f, 0); foreach (var (x, y) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) }) L(x * 0.7f, y * 0.7f, x * 0.25f, y * 0.25f); break;
            case "tgt": for (int k = 0; k < 8; k += 2) _p.Arc(c, r * 1.15f, k * MathF.PI / 4, (k + 1) * MathF.PI / 4, col, a, 1.1f); _p.Disc(c, 1.3f, col, a); break;
            case "mnv": L(0, -1.3f, 1.1f, 0); L(1.1f, 0, 0, 1.3f); L(0, 1.3f, -1.1f, 0); L(-1.1f, 0, 0, -1.3f); break;
            case "path": _p.Circle(c, r * 0.6f, col, a, 1.1f, 0); L(-0.6f, 0, -1.6f, 0); L(0.6f, 0, 1.6f, 0); L(0, -0.6f, 0, -1.3f); break;
        }
    }

    // ---- controls, posted to the game's flight-computer input buffer ----------------------------
    void Send(Enum value, bool toggle = false) => InputEvents.FlightComputerInputBuffer.Add(
        new InputEvents.FlightComputerInputData { Vehicle = _v, Toggle = toggle, EnumValue = value, Sound = null });

    Vector2 OnRim(float angle, float radius) => _c + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;

    // ---- engine column --------------------------------------------------------------------------
    void Gauge(float radius, float a0, float sweep, float value, Rgb col, bool dotEnd, bool on)
    {
        // The faint track is drawn over the full sweep, the bright fill over value·sweep, and the
        // dot sits at the fill's end, at a0 for value 0.
        value = Math.Clamp(value, 0f, 1f);
        _p.Arc(_c, radius, a0, a0 + sweep, col, on ? 0.45f : 0.3f);
        if (value > 0f) _p.Arc(_c, radius, a0, a0 + sweep * value, col, on ? 1f : 0.5f, on ? 2.2f : 1.2f);
        if (dotEnd) _p.Disc(OnRim(a0 + sweep * value, radius), on ? 2.8f : 2.2f, col, on ? 1f : 0.5f);
    }

    void Ticks(float rIn, float rOut, float a0, float sweep, ReadOnlySpan<float> at, float alpha)
    {
        // Each entry in at is a fraction along the sweep, drawn as a radial tick from rIn to rOut.
        foreach (float k in at) _p.Line(OnRim(a0 + sweep * k, rIn), OnRim(a0 + sweep * k, rOut), Dim, alpha);
    }

    // ---- buttons --------------------------------------------------------------------------------
    /// <summary>A text pill whose right edge sits at `right`; returns its width.</summary>
    float Button(Vector2 right, string s, bool on, string id, Action act)
    {
        // Width is the text width plus 12 scaled px; the box is snapped to whole px, but the
        // unrounded width is what gets returned.
        float w = _p.TextWidth(s, 10.5f * _ts) + 12 * _ts, h = 20 * _ts;
        var tl = new Vector2(MathF.Round(right.X - w), MathF.Round(right.Y - h / 2));
        var br = tl + new Vector2(MathF.Round(w), MathF.Round(h));
        _p.Rect(tl, br, on ? Ink : Dim, on ? 0.95f : 0.55f, 0);
        _p.Text((tl + br) * 0.5f, s, on ? Ink : Dim, 1f, 10.5f * _ts, 0.5f);
        _hits.Add(new Hit(id, tl, br, act, null, false));
        return w;
    }
}
