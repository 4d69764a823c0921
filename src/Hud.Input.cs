/*
 * The HUD's input and chrome layer works like this. Each frame, the drawing code draws panel bars,
 * minimized tabs, navball controls and the panel menu, and adds a Hit (id, bounds, click action,
 * optional drag callback, and a flag for handles that both click and drag) to _hits for each
 * control. Interact then puts one invisible ImGui window over the hit under the mouse, or over the
 * hit being dragged, and routes ImGui's press and drag results to those callbacks. DragBy and
 * Click run the same callbacks by id. Panel state (0 open, 1 minimized, 2 closed), places, scales
 * and opacities live in Settings. Settings is saved when a state changes and when a drag ends.
 * Tooltip text is collected in _tip and drawn last by DrawTip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

///
/// The HUD.
///
internal sealed partial class Hud
{
    // --- interaction and per-corner chrome -----------------------------------------------------

    private void Interact()
    {
        bool mouseDown = ImGui.IsMouseDown(ImGuiMouseButton.Left);
        // While _snapHold is set, the mouse is ignored until the button is released; only then
        // does the flag clear and normal handling resume.
        if (_snapHold)
        {
            if (mouseDown)
                return;
            _snapHold = false;
        }
        Hit? found = null;
        // A live drag owns the mouse for the whole press, regardless of where the cursor is now.
        if (_dragId != null)
        {
            // Releasing the button ends the drag and saves the places, scales and opacities the
            // drag callbacks changed.
            if (!mouseDown)
            {
                _dragId = null;
                Settings.Save();
            }
            else
                foreach (Hit h in _hits)
                    if (h.Id == _dragId)
                        found = h;
            // If the held handle's id was not registered this frame, the drag is dropped, and the
            // code falls through to an ordinary hover lookup.
            if (mouseDown && found == null)
                _dragId = null;
        }
        // The loop keeps overwriting found, so where hits overlap, the last one registered wins;
        // later-drawn controls take precedence.
        if (found == null)
            foreach (Hit h in _hits)
                if (_mouse.X >= h.Min.X && _mouse.X <= h.Max.X && _mouse.Y >= h.Min.Y && _mouse.Y <= h.Max.Y)
                    found = h;
        if (found == null)
            return;
        Hit hit = found.Value;
        // Mid-drag a 56 px window stays centred on the cursor, so a handle that outruns the
        // mouse stays under it.
        bool drag = _dragId != null;
        // Example: with the mouse at (500, 300) mid-drag, the window spans (472, 272) to (528,
        // 328).
        Vector2 wp = drag ? _mouse - new Vector2(28f, 28f) : hit.Min;
        // When hovering, the window matches the hit's bounds, but is at least 4×4 px so a
        // degenerate rect still gets a clickable window.
        Vector2 ws = drag ? new Vector2(56f, 56f) : Vector2.Max(hit.Max - hit.Min, new Vector2(4f, 4f));
        ImGui.SetNextWindowPos(F(wp), ImGuiCond.Always);
        ImGui.SetNextWindowSize(F(ws), ImGuiCond.Always);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new float2(0f, 0f));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowMinSize, new float2(1f, 1f));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0f);
        // NoNav: not keyboard-focusable.
        const ImGuiWindowFlags flags = ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoResize
            | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoBackground
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing | ImGuiWindowFlags.NoNav
            | ImGuiWindowFlags.NoDocking;
        // The window name is constant, so one ImGui window is reused and repositioned every frame,
        // whichever hit it covers.
        if (ImGui.Begin("##SpatialHudHit", flags))
        {
            if (_hitOnTop)
                ImGui.SetWindowFocus();
            // Fixed id across rects.
            ImString id = "##hit";
            // The returned value is true on a completed click; IsItemActive below reports whether
            // the button is still held.
            bool pressed = ImGui.InvisibleButton(id, F(ws), ImGuiButtonFlags.None);
            // Click-only hits act on the click. Hits with a drag callback either drag while held,
            // or, when Both is set, act on release if the pull stayed at 5 px or less.
            if (hit.Drag == null)
            {
                if (pressed)
                    hit.Act();
            }
            else if (ImGui.IsItemActive())
            {
                // A new drag handle resets the pull distance.
                if (_dragId != hit.Id)
                    _pullDist = 0f;
                _dragId = hit.Id;
                // Handles that also click drag only once the pull has gone past 5 px, so a
                // plain press is left to act as a click.
                Vector2 delta = V(ImGui.GetIO().MouseDelta);
                _pullDist += delta.Length();
                // Example: a Both handle pulled 3 px and then another 3 px reaches a pull of 6.
                // The first 3 px is never applied, and only the second delta is passed to Drag.
                if (delta != Vector2.Zero && (!hit.Both || _pullDist > 5f))
                    hit.Drag(delta);
            }
            else if (hit.Both && pressed && _pullDist <= 5f)
                hit.Act();
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.None) || drag)
                ImGui.SetMouseCursor(hit.Drag == null ? ImGuiMouseCursor.Hand : ImGuiMouseCursor.ResizeAll);
        }
        // End is paired with Begin whatever Begin returned, and the three pushed style vars are
        // popped together after it.
        ImGui.End();
        ImGui.PopStyleVar(3);
    }

    /// Drags a handle by id.
    public bool DragBy(string id, Vector2 pixels)
    {
        // Hits registered this frame are tried first. After that, only the three navball handle
        // ids are accepted, and only while the navball is open.
        foreach (Hit h in _hits)
            if (h.Id == id && h.Drag != null)
            {
                h.Drag(pixels);
                return true;
            }
        if (!Open("nav"))
            return false;
        if (id == "btn:move")
            NavMove(pixels);
        else if (id == "btn:scale")
            NavScale(pixels);
        else if (id == "btn:fade")
            NavFade(pixels);
        else
            return false;
        return true;
    }

    /// Clicks a hit region by id.
    public bool Click(string id)
    {
        // Only the first hit with the id acts. Drag-only handles carry an empty action, so
        // clicking them returns true but does nothing.
        foreach (Hit h in _hits)
            if (h.Id == id)
            {
                h.Act();
                return true;
            }
        return false;
    }

    /// Three significant digits: no decimals from 100, one from 10, two below.
    private static string Sig3(double v) => v >= 100 ? v.ToString("F0", CultureInfo.InvariantCulture) : v >= 10 ? v.ToString("F1", CultureInfo.InvariantCulture) : v.ToString("F2", CultureInfo.InvariantCulture);
    internal static string Dist(double metres)
    {
        double a = Math.Abs(metres);
        string s = metres < 0 ? "-" : "";
        // Example: 1,500,000 m is 1.5 Mm, shown as "1.50 Mm". Distances from 1e11 m are divided by
        // one astronomical unit, so 3e11 m shows as "2.01 AU". The sign is kept as a "-" prefix.
        return a < 1e3 ? s + a.ToString("F0", CultureInfo.InvariantCulture) + " m" : a < 1e6 ? s + Sig3(a / 1e3) + " km" : a < 1e9 ? s + Sig3(a / 1e6) + " Mm" : a < 1e11 ? s + Sig3(a / 1e9) + " Gm" : s + Sig3(a / 1.495978707e11) + " AU";
    }

    internal static string Speed(double metresPerSecond)
    {
        double a = Math.Abs(metresPerSecond);
        // Only the magnitude is shown, with no sign. Examples: 42.37 gives "42.4 m/s", 250 gives
        // "250 m/s", 7800 gives "7.80 km/s".
        return a >= 1e3 ? Sig3(a / 1e3) + " km/s" : a.ToString(a < 100 ? "F1" : "F0", CultureInfo.InvariantCulture) + " m/s";
    }

    ///
    /// Mass: below a tonne it stays in kg (one decimal under 10 kg); a tonne and up is shown in
    /// tonnes at three significant digits.
    ///
    internal static string Mass(double kilograms)
        => kilograms >= 1e3 ? Sig3(kilograms / 1e3) + " t"
         : kilograms < 10 ? kilograms.ToString("F1", CultureInfo.InvariantCulture) + " kg"
                          : kilograms.ToString("F0", CultureInfo.InvariantCulture) + " kg";

    /// A compact duration in whole seconds:
    /// "45s"/"2m 15s"/"1h 05m"/"1d 03h"/"3y 234d"; "--" when not finite.
    internal static string Dur(double seconds)
    {
        if (!double.IsFinite(seconds))
            return "--";
        // Negative input clamps to 0 and fractions round to the nearest second. Example: 3725 s
        // gives 1 hour and 125 s left over, so "1h 02m".
        long s = (long)Math.Max(0, Math.Round(seconds));
        if (s < 60)
            return $"{s}s";
        if (s < 3600)
            return $"{s / 60}m {s % 60:00}s";
        if (s < 86400)
            return $"{s / 3600}h {s % 3600 / 60:00}m";
        if (s < 365 * 86400)
            return $"{s / 86400}d {s % 86400 / 3600:00}h";
        // A year here is a flat 365 days. Example: 100,000,000 s is 3 years plus 5,392,000 s,
        // which is 62 whole days, so "3y 062d".
        return $"{s / (365 * 86400)}y {s % (365 * 86400) / 86400:000}d";
    }

    /// State 0 is the only state whose panel gets drawn; 1 is minimized, 2 is closed.
    private bool Open(string key) => Settings.StateOf(key) == 0;

    /// <summary>
    /// The state is saved immediately, and the key is added to _refresh. Any state other than 0 or
    /// 1 is logged as closed.
    /// </summary>
    private void SetState(string key, int state)
    {
        Settings.SetState(key, state);
        Settings.Save();
        _refresh.Add(key);
        Log.Info("panel " + key + ": " + (state == 0 ? "open" : state == 1 ? "minimized" : "closed"));
    }

    /// Anchor for a panel key; the navball's centre otherwise.
    private Vector2 AnchorOf(string key) => key switch { "tl" => _aTL, "tr" => _aTR, "bl" => _aBL, "br" => _aBR, "orb" => _aOrb, "fly" => _aFly, "top" => _aTop, _ => _c };

    /// The alert level a panel carries: the crew alert level for the craft list and the crew
    /// roster, nothing for the rest.
    private int AlertOf(string key) => key switch { "tl" => Alerts.CrewLevel, "bl" => _crewAlert, _ => 0 };

    /// Registers every panel with the panel menu once, in reading order.
    private void ListPanels()
    {
        // The guard makes this run once, so repeated calls from DrawPanelMenu never register
        // duplicates.
        if (_panelsListed)
            return;
        _panelsListed = true;
        // This array order is the order this HUD's cells appear within their rank in the menu.
        foreach (string key in new[] { "nav", "top", "tl", "tr", "bl", "br", "orb", "fly" })
        {
            // The menu reads state and alert through these callbacks on every draw, and sets state
            // through SetState, so menu clicks are saved and logged like bar clicks.
            PanelMenu.Register("spatialhud:" + key, PanelInfo[key].Label,
                PanelInfo[key].Icon, () => Settings.StateOf(key), s => SetState(key, s), () => AlertOf(key));
        }
    }

    /// A panel's backing and title bar: click the toggle for the panel's extra view, drag the bar
    /// to move the panel, drag the fade and scale handles, minimize or close. The bar sits above
    /// the box's top-left corner.
    private void Frame(string key, Vector2 boxMin, Vector2 boxMax, Vector2 pad)
    {
        // The chrome scale is the base text scale times the panel's own scale.
        float s = _ts0 * Settings.PanelScale(key);
        (string icon, string label) = PanelInfo[key];
        // tog is null for panels without an extra view, and its HasValue decides whether the bar
        // reserves room for a toggle.
        bool? tog = key == "br" ? Settings.StagesOpen : key == "bl" ? Settings.CrewOpen : null;
        Vector2 mn = boxMin - pad, mx = boxMax + pad;
        // A bar wider than the box widens it: right-edge panels grow left, the top panel both
        // ways, the rest right.
        float shove = Math.Max(0f, Chrome.BarMinWidth(_p, label, tog.HasValue, s) - (mx.X - mn.X));
        // Example: if the bar needs 180 px and the padded box is 150 px, shove is 30. The "tr" and
        // "br" panels move their left edge 30 px left, "top" grows 15 px each way, and the rest
        // extend 30 px right.
        if (shove > 0f)
        {
            if (key is "tr" or "br")
                mn.X -= shove;
            else if (key == "top")
            {
                mn.X -= shove * 0.5f;
                mx.X += shove * 0.5f;
            }
            else
                mx.X += shove;
        }
        // Whole pixels, so the edges rasterize crisp.
        mn = new Vector2(MathF.Round(mn.X), MathF.Round(mn.Y));
        mx = new Vector2(MathF.Round(mx.X), MathF.Round(mx.Y));
        float backing = Settings.BackingOf(key);
        _p.RectFilled(mn, mx, Black, backing);
        // The bar's top-left sits 22 px × s above the backing's top-left.
        Vector2 anchor = new(mn.X, mn.Y - MathF.Round(22f * s));
        // The bar never rises above the viewport's usable top.
        anchor.Y = Math.Max(anchor.Y, MathF.Round(_vpMin.Y + _top));
        // dragMode tells Chrome.Bar which of this panel's handles is being dragged.
        string dragMode = _dragId == "btn:fade:" + key ? "fade" : _dragId == "btn:scale:" + key ? "scale" : null;
        Chrome.BarSpots spots = Chrome.Bar(_p, anchor, mx.X - mn.X, s, icon, label, tog, backing, _mouse,
            dragMode);
        // The move handle stores the anchor plus the drag delta as a fraction of the viewport.
        // Example: anchor (400, 300), viewport origin 0, 1600×900, delta (10, 0) gives (0.25625,
        // 0.3333). Both is false, so it drags from the first pixel.
        _hits.Add(new Hit("btn:move:" + key, spots.Bar.Min, spots.Bar.Max, () => { }, v =>
        {
            Vector2 t = AnchorOf(key) + v - _vpMin;
            Settings.SetPlace(key, new Vector2(t.X / _w, t.Y / _h));
        }, false));
        if (spots.HasToggle)
            _hits.Add(new Hit("bar:toggle:" + key, spots.Toggle.Min, spots.Toggle.Max, () =>
            {
                // Toggling the crew view also clears _seatPick.
                if (key == "bl")
                { Settings.CrewOpen = !Settings.CrewOpen; _seatPick = null; }
                else
                    Settings.StagesOpen = !Settings.StagesOpen;
                // Saving and adding the key to _refresh apply the toggle the same way SetState
                // applies a state change.
                Settings.Save();
                _refresh.Add(key);
            }, null, false));
        // Opacity rises by 0.006 per pixel dragged right or up.
        _hits.Add(new Hit("btn:fade:" + key, spots.Fade.Min, spots.Fade.Max, () => { }, v =>
            Settings.SetBacking(key, Settings.BackingOf(key) + (v.X - v.Y) * 0.006f), false));
        // Scale grows by 0.004 per pixel dragged right or down.
        _hits.Add(new Hit("btn:scale:" + key, spots.Scale.Min, spots.Scale.Max, () => { }, v =>
            Settings.SetPanelScale(key, Settings.PanelScale(key) + (v.X + v.Y) * 0.004f), false));
        _hits.Add(new Hit("bar:min:" + key, spots.Minimize.Min, spots.Minimize.Max, () => SetState(key, 1), null, false));
        _hits.Add(new Hit("bar:close:" + key, spots.Close.Min, spots.Close.Max, () => SetState(key, 2), null, false));
        // Tooltips are only collected while nothing is being dragged, so a drag shows no tips from
        // panel bars.
        if (_dragId == null)
        {
            string tip = Chrome.Tip(in spots, _mouse, backing, tog);
            if (tip != null)
                _tip = tip;
        }
        // Both maps keep the bar's top-left and the box's bottom-right. Mini reads _lastFrames to
        // place a tab where the panel last was.
        _frames[key] = (anchor, mx);
        _lastFrames[key] = (anchor, mx);
    }

    /// One minimized tab, click to open.
    private void Mini(string key)
    {
        float s = _ts0 * Settings.PanelScale(key);
        // The tab is 26 px × s square.
        float d = MathF.Round(26f * s);
        Vector2 dot;
        if (key == "nav")
            dot = _c - new Vector2(_rs * 0.74f + d); // up-left of the ball's centre
        else if (_lastFrames.TryGetValue(key, out var last))
            dot = last.Min; // right where the box was, from last frame
        else
        {
            // First frame: off the panel's anchor, per corner.
            Vector2 corner = AnchorOf(key);
            // Before the panel has ever been framed, the tab is offset from its anchor toward the
            // corner the panel grows from.
            Vector2 gap = new Vector2(10f, 7f) * _ts0;
            dot = key switch { "tr" => corner + new Vector2(gap.X - d, -gap.Y - d), "bl" => corner + new Vector2(-gap.X, -d), "br" => corner + new Vector2(gap.X - d, -d), "top" => corner + new Vector2(-d * 0.5f, 0f), _ => corner + new Vector2(-gap.X, -gap.Y - d) };
        }
        // The tab is kept 2 px inside the viewport and below the usable top.
        dot = Vector2.Clamp(dot, _vpMin + new Vector2(2f, _top + 2f), _vpMax - new Vector2(d + 2f));
        dot = new Vector2(MathF.Round(dot.X), MathF.Round(dot.Y));
        Chrome.Spot spot = Chrome.Mini(_p, dot, s, PanelInfo[key].Icon, AlertOf(key), Settings.BackingOf(key), _mouse);
        // Clicking the tab sets state 0, which reopens the panel.
        _hits.Add(new Hit("bar:open:" + key, spot.Min, spot.Max, () => SetState(key, 0), null, false));
        if (spot.Has(_mouse))
            _tip = PanelInfo[key].Label;
    }

    /// Whether a corner should draw THIS frame; also draws the minimized tab when it shouldn't.
    private bool Shown(string key)
    {
        // State 2 draws nothing at all, and state 1 draws only the tab.
        int state = Settings.StateOf(key);
        if (state == 1)
            Mini(key);
        return state == 0;
    }

    ///
    /// The panel menu: a button that folds or shows a bar of every registered panel. Each cell
    /// shows the panel's state (line: open, dot: minimized, faded: closed) and its alert colour;
    /// a click opens or closes the panel, a drag moves the menu.
    ///
    private void DrawPanelMenu()
    {
        // Menu order: the procaero panels, then this HUD's, then the rest.
        int Rank(string id) => id.StartsWith("procaero:", StringComparison.Ordinal) ? 0 : id.StartsWith("spatialhud:", StringComparison.Ordinal) ? 1 : 2;
        // corner is declared before MoveMenu so the local function captures it; the menu is then
        // moved the same way panels are, as a viewport fraction.
        Vector2 corner;
        void MoveMenu(Vector2 v)
        {
            Vector2 t = corner + v - _vpMin;
            Settings.SetPlace("menu", new Vector2(t.X / _w, t.Y / _h));
        }
        // The panels must be registered before the entries are read below.
        ListPanels();
        PanelMenu.Drawn();
        float ts = _ts0;
        float size = MathF.Round(28f * ts);
        float margin = MathF.Max(14f, 22f * ts);
        float adv = MathF.Round(26f * ts);
        // Pinned top-right unless a saved position (a fraction of the viewport) exists; clamped
        // inside the viewport either way.
        corner = new Vector2(_vpMax.X - margin, _vpMin.Y + _top + 6f * ts);
        if (Settings.Place("menu") is Vector2 p)
            corner = _vpMin + new Vector2(p.X * _w, p.Y * _h);
        // corner is the button's top-right; the clamp keeps the whole button inside the viewport.
        corner = Vector2.Clamp(corner, new Vector2(_vpMin.X + size + 2f, _vpMin.Y + _top + 2f),
            new Vector2(_vpMax.X - 2f, _vpMax.Y - size - 2f));
        Vector2 end = new(MathF.Round(corner.X), MathF.Round(corner.Y) + size);
        Chrome.Spot button = new(end - new Vector2(size), end);
        List<PanelMenu.Entry> list = _menuList;
        list.Clear();
        // Three passes over the entries order them procaero first, then this HUD, then the rest,
        // keeping registration order within each rank. Entries with a negative state are left out,
        // and a throwing entry is logged once and skipped.
        for (int rank = 0; rank < 3; rank++)
            foreach (PanelMenu.Entry entry in PanelMenu.Entries)
                if (Rank(entry.Id) == rank)
                {
                    try
                    {
                        if (entry.State() >= 0)
                            list.Add(entry);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorOnce("panel menu " + entry.Id, ex);
                    }
                }
        // The strip reaches left from the button by one cell width per entry plus a gap of
        // 10 px × ts.
        Chrome.Spot strip = new(new Vector2(button.Min.X - list.Count * adv - 10f * ts, button.Min.Y), end);
        bool shown = Settings.MenuBar || ForceNames;
        _menuShown = shown;
        // The worst alert among panels that are not open, shown on the folded button.
        int alert = 0;
        foreach (PanelMenu.Entry entry in list)
        {
            try
            {
                if (entry.State() != 0)
                    alert = Math.Max(alert, entry.Alert());
            }
            catch (Exception ex)
            {
                Log.ErrorOnce("panel menu " + entry.Id, ex);
            }
        }
        // The dark backdrop covers the whole strip when the bar is shown, and only the button when
        // it is folded.
        _p.RectFilled(shown ? strip.Min : button.Min, end, Black, 0.55f);
        // _p.Under is cleared while the menu draws and restored at the end.
        bool under = _p.Under;
        _p.Under = false;
        bool hot = button.Has(_mouse);
        // The folded button takes Warn at alert 2 or higher and Charge at 1. Otherwise it is Ink
        // when hovered or shown, and Dim when not.
        Chrome.Icon(_p, "menu", button.Mid, 17f * ts,
            !shown && alert >= 2 ? Warn : !shown && alert == 1 ? Charge : hot || shown ? Ink : Dim, 1f, 0f, true);
        // The strip's move hit is added before the button and cell hits, so those win under the
        // mouse and the strip itself only drags.
        if (shown)
            _hits.Add(new Hit("menu:move", strip.Min, end, () => { }, MoveMenu, false));
        // Both is true for the button, so a press pulled 5 px or less toggles the bar, and a
        // longer pull moves the menu.
        _hits.Add(new Hit("menu:bar", button.Min, button.Max, () =>
        {
            Settings.MenuBar = !Settings.MenuBar;
            Settings.Save();
            Log.Info("panel bar: " + (Settings.MenuBar ? "shown" : "folded"));
        }, MoveMenu, true));
        if (hot && _dragId == null)
            _tip = Settings.MenuBar ? "COLLAPSE" : "EXPAND";
        if (shown)
        {
            _p.Line(new Vector2(button.Min.X - 3f * ts, button.Min.Y + 5f * ts),
                new Vector2(button.Min.X - 3f * ts, button.Max.Y - 5f * ts), Ink, 0.24f);
            for (int i = 0; i < list.Count; i++)
            {
                PanelMenu.Entry entry = list[i];
                int state = 0;
                int level = 0;
                try
                {
                    state = entry.State();
                    level = state != 0 ? entry.Alert() : 0;
                }
                catch (Exception ex)
                {
                    Log.ErrorOnce("panel menu " + entry.Id, ex);
                }
                // Example: with ts 1 and a 26 px advance, cell 0 is centred 19 px right of the
                // strip's left edge.
                Vector2 mid = new(strip.Min.X + 6f * ts + adv * (i + 0.5f), button.Mid.Y - 2f * ts);
                Chrome.Spot cell = new(new Vector2(mid.X - adv * 0.5f, button.Min.Y), new Vector2(mid.X + adv * 0.5f, button.Max.Y));
                bool cellHot = cell.Has(_mouse);
                // A closed panel with no alert, not under the mouse, gets its icon drawn at 0.45
                // alpha.
                Chrome.Icon(_p, entry.Icon, mid, 16f * ts, level >= 2 ? Warn : level == 1 ? Charge : Ink,
                    state == 2 && level == 0 && !cellHot ? 0.45f : 1f, 0f, level > 0);
                float mark = MathF.Round(mid.Y + 11f * ts);
                if (state == 0)
                    _p.Line(new Vector2(mid.X - 7f * ts, mark), new Vector2(mid.X + 7f * ts, mark), Ink, 1f);
                else if (state == 1)
                    _p.RectFilled(new Vector2(mid.X - 1.5f * ts, mark - 1.5f * ts), new Vector2(mid.X + 1.5f * ts, mark + 1.5f * ts), Ink, 1f);
                // A click closes a panel open this frame and opens a minimized or closed one.
                _hits.Add(new Hit("menu:panel:" + entry.Id, cell.Min, cell.Max, () => entry.Set(state == 0 ? 2 : 0), MoveMenu, true));
                if (cellHot && _dragId == null)
                    _tip = entry.Name;
            }
        }
        _p.Under = under;
    }

    /// The floating tooltip, clamped inside the screen.
    private void DrawTip()
    {
        string t = _tip;
        if (t == null)
            return;
        // The tip sits down-right of the cursor. It flips to the left if it would pass the
        // viewport's right edge, and above the cursor if it would sit too low.
        float w = _p.TextWidth(t, 10f * _ts0);
        Vector2 o = _mouse + new Vector2(14f, 20f) * _ts0;
        if (o.X + w > _vpMax.X - 6f)
            o.X = _mouse.X - 14f * _ts0 - w;
        if (o.Y > _vpMax.Y - 10f * _ts0)
            o.Y = _mouse.Y - 16f * _ts0;
        _p.Text(o, t, Ink, 1f, 10f * _ts0);
    }

    /// Whether the navball is hot: names forced on, a navball handle held, or the mouse in a
    /// screen zone near the ball or over its bar.
    private bool NavHot()
    {
        // A closed or minimized navball is never hot.
        if (!Open("nav"))
            return false;
        if (Settings.NamesShown || ForceNames)
            return true;
        if (_dragId is "btn:move" or "btn:scale" or "btn:fade")
            return true;
        // When the mouse is in any zone other than these, the navball stays cold.
        if (_zone is not ("" or "left" or "right" or "top" or "bottom"))
            return false;
        float ts = _ts0;
        // The hot zone is a circle 4.5% wider than the ball's radius plus 54 px × ts.
        if (Vector2.Distance(_mouse, _c) <= _rs * 1.045f + 54f * ts)
            return true;
        // Off the ball: still hot over the nav-bar buttons, with an 8 px margin.
        Vector2 margin = new Vector2(8f, 8f) * ts;
        // The bar box only counts once it has width, which is after the bar has been laid out.
        if (_navBarBox.Max.X > _navBarBox.Min.X)
            return new Chrome.Spot(_navBarBox.Min - margin, _navBarBox.Max + margin).Has(_mouse);
        return false;
    }

    private void NavMove(Vector2 d)
    {
        // Crosshair-only mode switches to panels on the first move, keeping the current radius.
        if (!Settings.Panels)
        {
            // The current radius is converted back into base units and clamped to 60–360 before
            // panels are turned on.
            Settings.NavRadius = Math.Clamp(_rs / _ts0, 60f, 360f);
            Settings.Panels = true;
            _snapArmed = false;
        }
        // The new centre is stored as a viewport fraction, just as panel moves are.
        Vector2 t = _c + d - _vpMin;
        Settings.SetPlace("nav", new Vector2(t.X / _w, t.Y / _h));
    }

    private void NavScale(Vector2 d)
    {
        // Example: a delta of (4, 2) gives v = 3. At a text scale of 1.5 that adds 2 to the
        // radius; in crosshair mode with _rs 120 and a craft scale of 1, it adds 0.025 to the
        // craft scale.
        float v = (d.X + d.Y) * 0.5f;
        if (Settings.Panels)
            Settings.NavRadius = Math.Clamp(Settings.NavRadius + v / _ts0, 60f, 360f);
        else
            // Crosshair-only: scale the craft relative to the current radius.
            Settings.CraftScale += v * Settings.CraftScale / Math.Max(_rs, 1f);
    }

    /// <summary>
    /// Dragging right or up raises the navball's opacity, at 0.006 per pixel, clamped to 0–1.
    /// </summary>
    private void NavFade(Vector2 d) => Settings.NavBacking = Math.Clamp(Settings.NavBacking + (d.X - d.Y) * 0.006f, 0f, 1f);

    /// The navball's bar: the navball glyph from the left, then the close, minimize, scale and
    /// opacity controls from the right.
    private void NavBarControls(Func<float, (Vector2, float)> fromLeft, Func<float, (Vector2, float)> fromRight)
    {
        float s = _ts0 * NavBarSize;
        // _p.Under is saved here and restored at the end.
        bool under = _p.Under;
        (Vector2 ballP, float ballD) = fromLeft(9f * s);
        Chrome.Icon(_p, "navball", ballP, 10.5f * s, Ink, 1f, ballD);
        Vector2 hb = new Vector2(6.25f, 7f) * s;
        (Chrome.Ctl Ctl, string Id, string Tip, Action Act, Action<Vector2> Drag)[] controls =
        {
            (Chrome.Ctl.Close, "bar:close:nav", "CLOSE", () => SetState("nav", 2), null),
            (Chrome.Ctl.Minimize, "bar:min:nav", "MINIMIZE", () => SetState("nav", 1), null),
            (Chrome.Ctl.Scale, "btn:scale", "SCALE", null, NavScale),
            (Chrome.Ctl.Fade, "btn:fade", "OPACITY " + MathF.Round(Settings.NavBacking * 100f).ToString("0", CultureInfo.InvariantCulture) + "%", null, NavFade),
        };
        foreach ((Chrome.Ctl Ctl, string Id, string Tip, Action Act, Action<Vector2> Drag) control in controls)
        {
            (Vector2 fb, float fd) = fromRight((8.5f + 12.5f * Array.IndexOf(controls, control)) * s);
            Chrome.Spot r = new(fb - hb, fb + hb);
            // A control stays highlighted while it is dragged, even with the mouse off it;
            // otherwise it is highlighted only on hover when nothing is dragged.
            bool hot = _dragId == control.Id || (_dragId == null && r.Has(_mouse));
            Chrome.Control(_p, control.Ctl, fb, 9.5f * s, hot, Settings.NavBacking, fd);
            // The scale and fade ids match the ones DragBy and NavHot check, so drags started here
            // are recognised there.
            _hits.Add(new Hit(control.Id, r.Min, r.Max, control.Act ?? (() => { }), control.Drag, false));
            if (hot && _dragId == null)
                _tip = control.Tip;
        }
        _p.Under = under;
    }
}
