/*
 * Runs a scripted self-test of the HUD, started when Load finds a request file and deletes it.
 * Tick is called with the HUD every frame and advances a numbered step machine timed by a
 * stopwatch. It waits for a flown craft, seats a pilot and teleports the craft into orbit. After
 * that it alternates actions (clicks and drags by control name, settings changes) with Shot, which
 * waits for the picture to settle and then takes a screenshot through a method found by
 * reflection. All state is static and carries over between ticks: Next resets the per-step timing
 * and shot flags, and Finish logs PASS or FAIL and stops the machine. A request mentioning "film"
 * plays Film's timed, captioned script instead, and one mentioning "play" stops once the orbit is
 * set.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

/// <summary>
/// Puts the craft into a known circular orbit, walks the HUD through its controls, and takes a
/// picture at each one. Requested by a text file.
/// </summary>
internal static partial class Scenario
{
    /// <summary>
    /// The request file is read and deleted by Load, so each request starts the scenario at most
    /// once.
    /// </summary>
    static readonly string RequestPath = Path.Combine(Log.UserDir, "logs", "spatialhud_scenario.txt");
    static readonly Stopwatch Clock = new();
    /// <summary>
    /// Looked up once by name among non-public static members of Program; if it is not found, the
    /// field is null and Shot skips the capture but still counts and logs the picture.
    /// </summary>
    static readonly MethodInfo? ScreenshotMethod = typeof(Program).GetMethod(
        "Screenshot", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// True from a successful Load until Finish or the play handoff; Tick does nothing while it is
    /// false.
    /// </summary>
    static bool _active;
    /// <summary>
    /// Index of the current case in Tick's switch; only Next advances it, and any value past the
    /// last case falls to the finishing default.
    /// </summary>
    static int _step;
    /// <summary>
    /// Clock time in seconds at which the current step began; Shot's settle delay and the waits
    /// inside cases are measured from it.
    /// </summary>
    static double _stepAt;
    /// <summary>
    /// Set once the current step's screenshot has been requested, so Shot takes one picture per
    /// step and then only waits for it to finish.
    /// </summary>
    static bool _shotAsked;
    /// <summary>
    /// Starts at -10 so the 1.3 s gap Shot keeps between captures does not hold back the first one.
    /// </summary>
    static double _shotAt = -10;
    /// <summary>
    /// Records that step 1's extra picture with the navball as a panel has been taken, so step 1
    /// can reuse Shot for its second picture.
    /// </summary>
    static bool _groundShot;
    static int _shots;
    /// <summary>
    /// Camera azimuth, elevation and distance power, written to the orbit view every tick while
    /// _aim is set; steps and the film change these rather than the view itself.
    /// </summary>
    static double _az = 0.6, _el = -0.25, _dist = 3;
    static bool _aim;
    /// <summary>
    /// Both flags come from substring matches in Load, so any request text containing these letters
    /// sets them, including inside longer words.
    /// </summary>
    static bool _film;
    static bool _play;
    /// <summary>
    /// _filmStart stays below zero until Film's first playing tick, which sets it and builds the
    /// script; film time is measured from it.
    /// </summary>
    static double _filmClock, _filmStart = -1;

    /// <summary>What the film is saying right now, over the picture. Empty for silence.</summary>
    static string _caption = "";
    /// <summary>
    /// Film entries as (seconds of film time, caption, action), which must be in ascending time
    /// order because Film walks them with a single index.
    /// </summary>
    static List<(double t, string caption, Action<Hud, Vehicle> act)>? _script;
    /// <summary>
    /// Index of the next script entry not yet run.
    /// </summary>
    static int _filmNext;

    /// <summary>
    /// Clock time when a flown craft was first seen in step 0; -1 means not yet seen.
    /// </summary>
    static double _seenAt = -1;
    /// <summary>
    /// Ensures Spawn is called at most once, even though step 0 runs on every tick until a craft
    /// appears.
    /// </summary>
    static bool _spawnAsked;

    /// <summary>
    /// If both words are present, play wins: step 3 hands off before step 4 could start the film.
    /// </summary>
    public static void Load()
    {
        try
        {
            // Reading fails if the file is locked or vanishes in between; the catch only logs, and
            // the scenario stays inactive.
            if (!File.Exists(RequestPath)) return;
            var text = File.ReadAllText(RequestPath);
            _film = text.Contains("film", StringComparison.OrdinalIgnoreCase);
            _play = text.Contains("play", StringComparison.OrdinalIgnoreCase);
            // Deleting before activation means a failed delete leaves _active false and the clock
            // untouched.
            File.Delete(RequestPath);
            _active = true;
            // Every timeout and settle in Tick is measured on this clock, so restarting it here
            // sets the 300 s limit from the request.
            Clock.Restart();
            Log.Info("SCENARIO REQUEST");
        }
        catch (Exception e) { Log.Error("scenario request: " + e.Message); }
    }

    /// <summary>
    /// Resetting _shotAsked here is what lets the next step's Shot request a new picture; a step
    /// that calls Shot without then calling Next keeps getting true.
    /// </summary>
    static void Next(double t) { _step++; _stepAt = t; _shotAsked = false; }

    /// <summary>
    /// Turning _active off ends all further Tick work; the step and shot counters are not reset.
    /// </summary>
    static void Finish(bool pass, string why)
    {
        Log.Info($"SCENARIO {(pass ? "PASS" : "FAIL")} {why}");
        Log.Info("SCENARIO END");
        _active = false;
    }

    /// <summary>A screenshot a second or so after the change it shows, in the UI format.</summary>
    static bool Shot(double t, Hud hud, string label, double settle = 2.2)
    {
        // Two phases over successive ticks: first wait settle seconds after the step began and
        // request a capture, then report true once the capture is done. Example with settle 2.2
        // and a step begun at t=10: the capture is requested at the first tick at or after 12.2,
        // and true comes at the first tick after 13.5 when no capture is running.
        if (t - _stepAt < settle) return false;
        if (!_shotAsked)
        {
            // Also keeps at least 1.3 s between requests, so back-to-back steps cannot fire
            // captures on top of each other.
            if (Program.Instance.IsScreenshotCaptureActive || t - _shotAt < 1.3) return false;
            ScreenshotMethod?.Invoke(null, [1, "ui"]);
            _shotAsked = true;
            _shotAt = t;
            _shots++;
            // Logged together with the HUD's diagnostics string so each picture can be matched to
            // the state that produced it.
            Log.Info($"SHOT {_shots} {label}: {hud.Diagnostics}");
            return false;
        }
        // The request tick always returns false, so the caller acts on the picture only after it
        // has been written.
        return t - _shotAt > 1.3 && !Program.Instance.IsScreenshotCaptureActive;
    }

    /// <summary>
    /// Called every frame with the frame's delta; all timing except the film's drag steps uses the
    /// stopwatch instead of dt.
    /// </summary>
    public static void Tick(Hud hud, double dt)
    {
        if (!_active) return;
        var t = Clock.Elapsed.TotalSeconds;
        // Any exception thrown by a step ends the run as FAIL with the step number and the full
        // exception text.
        try
        {
            // Total run time limit, counted from Load; a step that waits forever (for a craft, a
            // capture, or a condition) ends here.
            if (t > 300) { Finish(false, $"timed out at step {_step}"); return; }
            var v = Program.ControlledVehicle;
            // Reapplied every tick because the game's own camera input would otherwise move the
            // view away between captures.
            if (_aim && Program.GetOrbitController()?.View is { } view)
            {
                view.Azimuth = _az;
                view.Elevation = _el;
                view.DistancePower = _dist;
            }
            switch (_step)
            {
                case 0:
                    // The 12 s wait lets the game finish loading after the request before anything
                    // is touched.
                    if (Universe.CurrentSystem is null || t < 12) break;
                    // After Spawn has been asked for, the step keeps polling; if no flown craft
                    // exists by 100 s on the clock, the run fails.
                    if (v is null)
                    {
                        // The game waits for a craft to be flown, and this test carries none, so
                        // one is spawned, once.
                        if (!_spawnAsked)
                        {
                            _spawnAsked = true;
                            Spawn();
                        }
                        else if (t > 100) Finish(false, "the spawned craft never appeared");
                        break;
                    }
                    // The craft must be seen for 6 s in a row of ticks after first appearing
                    // before it is used; the first sighting only records the time.
                    if (_seenAt < 0) { _seenAt = t; break; }
                    if (t - _seenAt < 6) break;
                    // The pilot is seated before the START line so the logged situation reflects
                    // the craft after MarkLaunched.
                    SeatPilot(v);
                    Log.Info(string.Create(CultureInfo.InvariantCulture,
                        $"START craft '{v.Id}' {v.Props.Situation}, altitude {v.NavBallData.Altitude:F0} m, "
                        + $"round '{v.Parent?.Id}', radius {v.MeanRadius:F2} m, frame {v.NavBallData.Frame}, "
                        + $"camera mode {Program.MainViewport?.Mode}"));
                    foreach (var craft in Universe.CurrentSystem.All)
                    {
                        if (craft is Vehicle other)
                            Log.Info(string.Create(CultureInfo.InvariantCulture,
                                $"  vehicle '{other.Id}' {other.Props.Situation}, altitude "
                                + $"{other.GetBarometricAltitude():F0} m, round '{other.Parent?.Id}'"));
                    }
                    // Logs each gauge canvas's state at start, for comparison with the pictures.
                    foreach (var gauge in GaugeCanvas.AllCanvases)
                        Log.Info($"  gauge '{gauge.Id}' enabled {gauge.Enabled} always {gauge.AlwaysEnabled}");
                    // Aiming starts only now, so the camera is left alone while the craft loads.
                    _aim = true;
                    Next(t);
                    break;
                case 1:
                    // The film and play runs skip both stills of this step.
                    if (_film || _play) { Next(t); break; }
                    // Step 1 takes two pictures: first with the panels style on, then, after
                    // resetting the step timer and shot flag by hand, a second one with it off.
                    if (!_groundShot)
                    {
                        Settings.Panels = true;
                        if (Shot(t, hud, "on the ground, navball as a panel", 2.2))
                        {
                            Settings.Panels = false;
                            _groundShot = true;
                            _stepAt = t;
                            _shotAsked = false;
                        }
                        break;
                    }
                    if (Shot(t, hud, "as started", 2.2)) Next(t);
                    break;
                case 2:
                {
                    // Put the craft into a 260 km orbit the way the game accepts, by teleport.
                    if (v is null) { Finish(false, "craft lost"); break; }
                    var parent = v.Parent;
                    // Re-orbiting only when landed, splashed, or with a periapsis under 120 km; a
                    // craft already in a higher orbit keeps it.
                    bool reorbit = parent is not null
                        && (v.Props.Situation is Situation.Landed or Situation.Splashed
                            || v.Orbit.PeriapsisAltitude < 120_000);
                    if (reorbit && parent is not null)
                    {
                        var up = v.Orbit.StateVectors.PositionCci;
                        // Unit vector from the parent's centre to the craft; near the centre it
                        // falls back to the X axis so the normalisation cannot divide by a
                        // near-zero length.
                        var radial = up.Length() > 1 ? up.Normalized() : double3.UnitX;
                        double r = parent.MeanRadius + 260_000;
                        // Circular speed sqrt(G·M/r) raised by 1.2%; because the speed is above
                        // circular and purely horizontal, this point becomes periapsis at 260 km
                        // and the apoapsis ends up somewhat higher.
                        double speed = Math.Sqrt(6.6743e-11 * parent.Mass / r) * 1.012;
                        // Z × radial is horizontal and at right angles to radial; when radial lies
                        // along Z the cross product is near zero, so Y is used instead.
                        var along = double3.Cross(double3.UnitZ, radial);
                        along = along.Length() < 1e-6 ? double3.UnitY : along.Normalized();
                        var orbit = Orbit.CreateFromStateCci(parent, Universe.GetElapsedTime(),
                            radial * r, along * speed, v.Orbit.OrbitLineColor);
                        // Queued on the game's teleport input buffer rather than applied here;
                        // step 3's 4 s wait gives the game time to process it.
                        InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData
                        { Vehicle = v, Orbit = orbit });
                        Log.Info(string.Create(CultureInfo.InvariantCulture,
                            $"TELEPORT to a {r - parent.MeanRadius:F0} m orbit at {speed:F0} m/s"));
                    }
                    else Log.Info("already in orbit");
                    Next(t);
                    break;
                }
                case 3:
                {
                    // Let the new orbit prove itself for a few seconds, then give the vehicle a
                    // target.
                    if (t - _stepAt < 4 || v is null) break;
                    // The play run ends its work here: aiming stops and the scenario deactivates
                    // without calling Finish, so no PASS or FAIL is logged.
                    if (_play)
                    {
                        // Done setting up, so get out of the way.
                        _aim = false;
                        _active = false;
                        Log.Info(string.Create(CultureInfo.InvariantCulture,
                            $"SCENARIO HANDOFF craft '{v.Id}' {v.Props.Situation}, altitude "
                            + $"{v.NavBallData.Altitude:F0} m; the game is the player's"));
                        break;
                    }
                    // Targets the first other live vehicle in the system's order and stops; with
                    // no other vehicle, nothing is targeted and the run carries on.
                    foreach (var craft in Universe.CurrentSystem!.All)
                    {
                        if (craft is Vehicle other && other != v && !other.IsDisposed)
                        {
                            InputEvents.ChangeTargetBuffer.Add(new InputEvents.ChangeTargetData
                            { Vehicle = v, Target = other });
                            Log.Info($"TARGET '{other.Id}'");
                            break;
                        }
                    }
                    Next(t);
                    break;
                }
                case 4:
                    // In the film run, this step stays current until Film itself calls Finish.
                    if (_film) { Film(hud, v, t, dt); break; }
                    if (Shot(t, hud, "in orbit", 2.2)) { Describe(v); Next(t); }
                    break;
                case 5:
                    // Clicked by name, the way a panel reaches it, with no game state set directly.
                    Log.Info($"CLICK mark:pro -> {hud.Click("mark:pro")}, ctl:RCS -> {hud.Click("ctl:RCS")}");
                    // The new angles reach the camera on the next tick through _aim, which is why
                    // step 6 waits 4 s instead of 2.2.
                    _az = 2.4;
                    _el = 0.35;
                    Next(t);
                    break;
                case 6:
                    if (Shot(t, hud, "holding prograde, camera moved", 4)) { Describe(v); Next(t); }
                    break;
                case 7:
                    // The names stay under the pointer only while it hovers, so for the stills it
                    // is forced on, the way any of them is when the pointer rests on it.
                    hud.ForceNames = true;
                    Next(t);
                    break;
                case 8:
                    if (Shot(t, hud, "every name shown", 2.2)) Next(t);
                    break;
                case 9:
                    // Opens the attitude list and switches the navball's frame.
                    Log.Info($"CLICK ctl:ALL -> {hud.Click("ctl:ALL")}, frame:SURF -> {hud.Click("frame:SURF")}");
                    Next(t);
                    break;
                case 10:
                    if (Shot(t, hud, "attitude list open, surface frame", 2.2))
                    {
                        Describe(v);
                        // The attitude list and forced names are turned off only after the picture
                        // is taken, so both show in it.
                        hud.MenuOpen = false;
                        hud.ForceNames = false;
                        Next(t);
                    }
                    break;
                case 11:
                    Log.Info($"CLICK stage:strip -> {hud.Click("stage:strip")}");
                    Next(t);
                    break;
                case 12:
                    if (Shot(t, hud, "after firing a stage", 3.5)) { Describe(v); Next(t); }
                    break;
                case 13:
                    // Distance power goes out to 14 for one picture, then in to 0.7 for the next.
                    _dist = 14;
                    Next(t);
                    break;
                case 14:
                    if (Shot(t, hud, "camera far out", 3)) { _dist = 0.7; Next(t); }
                    break;
                case 15:
                    if (Shot(t, hud, "camera close in", 3)) Next(t);
                    break;
                case 16:
                    // Settings, vehicle size: the frame is the craft's own sphere, with the
                    // outline shapes shown.
                    _dist = 3;
                    // Outline shapes are shown only for step 17's picture and turned off in the
                    // same branch that moves the camera.
                    Settings.VehicleScale = true;
                    hud.ShowMask = true;
                    Next(t);
                    break;
                case 17:
                    if (Shot(t, hud, "sphere at the vehicle's size, outline shapes shown", 3))
                    {
                        hud.ShowMask = false;
                        _dist = 6;
                        _az = 0.9;
                        _el = -0.3;
                        Next(t);
                    }
                    break;
                case 18:
                    if (Shot(t, hud, "sphere at the vehicle's size, camera farther", 3))
                    {
                        Settings.VehicleScale = false;
                        Next(t);
                    }
                    break;
                case 19:
                    // Settings, style: five separate movable and sizable panels.
                    _dist = 3;
                    Settings.Panels = true;
                    hud.ForceNames = true;
                    Next(t);
                    break;
                case 20:
                    if (Shot(t, hud, "panels layout, default places", 3)) Next(t);
                    break;
                // Each DragBy moves one grip by a pixel offset and its result is logged; the names
                // are forced on while the drags are sent and turned off right after.
                case 21:
                    // Each panel dragged and resized by its own grip.
                    Log.Info($"DRAG nav -> {hud.DragBy("btn:move", new(-520, -330))}, "
                        + $"size -> {hud.DragBy("btn:scale", new(70, 0))}, "
                        + $"tl -> {hud.DragBy("btn:move:tl", new(300, 200))}, "
                        + $"tr -> {hud.DragBy("btn:move:tr", new(-400, 500))}, "
                        + $"bl -> {hud.DragBy("btn:move:bl", new(700, -150))}, "
                        + $"br -> {hud.DragBy("btn:move:br", new(-250, -420))}, "
                        + $"fade -> {hud.DragBy("btn:fade", new(-75, 0))}, "
                        + $"size of bl -> {hud.DragBy("btn:scale:bl", new(110, 0))}, "
                        + $"size of tr -> {hud.DragBy("btn:scale:tr", new(-60, 0))}");
                    hud.ForceNames = false;
                    Next(t);
                    break;
                case 22:
                    if (Shot(t, hud, "panels layout, every panel moved", 2.2)) Next(t);
                    break;
                case 23:
                    Settings.Panels = false;
                    // The panels style is switched off before the reset, so the next steps start
                    // from default panel places and sizes.
                    Settings.ResetPanels();
                    Next(t);
                    break;
                case 24:
                    // One second of rest after the reset before the settings button is clicked.
                    if (t - _stepAt < 1) break;
                    // Settings again, then each grip scales and moves the items on its own
                    // corner rather than every item through one shared scale.
                    Log.Info($"CLICK btn:settings -> {hud.Click("btn:settings")}");
                    Next(t);
                    break;
                case 25:
                    // The settings list is closed only after its picture, and the drags on the
                    // craft follow in the same tick.
                    if (!Shot(t, hud, "settings list open, on the craft", 2.2)) break;
                    hud.SettingsOpen = false;
                    Log.Info($"DRAG btn:scale on the craft -> {hud.DragBy("btn:scale", new(70, 70))}, "
                        + $"scale now {Settings.CraftScale:F2}, group tl moved -> {hud.DragBy("btn:move:tl", new(120, 160))}, "
                        + $"group br scaled -> {hud.DragBy("btn:scale:br", new(-90, 0))}, "
                        + $"group bl scaled -> {hud.DragBy("btn:scale:bl", new(100, 0))}");
                    Next(t);
                    break;
                case 26:
                    if (!Shot(t, hud, "sphere made bigger on the craft", 2.2)) break;
                    Log.Info($"DRAG btn:move on the craft -> {hud.DragBy("btn:move", new(-420, -160))}, panels now {Settings.Panels}");
                    Next(t);
                    break;
                case 27:
                    // Back to the sphere, then the HUD switched off; its own button brings it back.
                    if (!Shot(t, hud, "navball pulled off the craft", 2.2)) break;
                    Settings.Panels = false;
                    Settings.ResetPanels();
                    // The HUD is disabled directly so step 28 can picture it off and then test its
                    // button.
                    Settings.Enabled = false;
                    Next(t);
                    break;
                case 28:
                    if (!Shot(t, hud, "HUD off, only its button", 2.2)) break;
                    Log.Info($"CLICK btn:on -> {hud.Click("btn:on")}, enabled now {Settings.Enabled}");
                    // Set true after the click whatever the click did, so the later steps always
                    // run with the HUD on.
                    Settings.Enabled = true;
                    Next(t);
                    break;
                case 29:
                {
                    // Target and plan for the flight panel: a second craft on a higher orbit, so
                    // the panel has a target to report against, and a burn laid on the craft's
                    // own flight plan.
                    if (v is null) { Next(t); break; }
                    // Same choice as the target in step 3, so in an unchanged system this is the
                    // targeted craft, moved to a 700 km by 1500 km orbit.
                    var other = OtherVehicle(v);
                    if (other is not null) Reorbit(other, 700_000, 1_500_000);
                    PlanBurn(v);
                    // The flight panel and names are forced on until step 31 clears the flight
                    // panel.
                    hud.ForceFlight = true;
                    hud.ForceNames = true;
                    Next(t);
                    break;
                }
                case 30:
                    // A longer 5 s settle, since the teleport and the burn both go through input
                    // buffers first.
                    if (!Shot(t, hud, "target orbit, planned burn, flight panel forced", 5)) break;
                    // The flight panel's buttons, each read back after its click.
                    if (v is not null)
                    {
                        Log.Info(string.Create(CultureInfo.InvariantCulture,
                            $"  engine gauge counts as open {Program.EngineControlGaugeOpen}, "
                            + $"dV {v.NavBallData.DeltaV:F1} m/s, total {v.Parts.PerformanceSequences.TotalDeltaV:F1} m/s"));
                        Log.Info($"  CLICK stage:res -> {hud.Click("stage:res")}, resource groups open "
                            + $"{ResourceGroupsPanel.IsOpen}; again -> {hud.Click("stage:res")}, open {ResourceGroupsPanel.IsOpen}");
                        // The time-mode click changes a game-wide display setting, so its old
                        // value is put back right after the readback.
                        bool was = Program.DisplayGameTime;
                        Log.Info($"  CLICK time:mode -> {hud.Click("time:mode")}, universe time {was} -> {Program.DisplayGameTime}");
                        Program.DisplayGameTime = was;
                        Log.Info($"  CLICK stage:edit -> {hud.Click("stage:edit")}, stock staging {hud.StockStaging}");
                    }
                    // The planned burn, then the warp button.
                    if (v is not null)
                    {
                        // The WARP click happens inside this log line, after the burn state has
                        // been read, so the values logged before it show the state beforehand.
                        Log.Info(string.Create(CultureInfo.InvariantCulture,
                            $"  burn loaded {v.FlightComputer.Burn is not null}, plan has {v.BurnPlan.BurnCount}, "
                            + $"game time {Universe.GetElapsedTime().Seconds():F0} s, CLICK ctl:WARP -> {hud.Click("ctl:WARP")}"));
                    }
                    Next(t);
                    break;
                case 31:
                {
                    // Six seconds for the warp to run before its effect is read and any remaining
                    // warp is stopped.
                    if (t - _stepAt < 6) break;
                    Log.Info($"  stock staging canvas enabled {Program.SequenceCanvas?.Enabled}, "
                        + $"CLICK stage:edit -> {hud.Click("stage:edit")}, stock staging {hud.StockStaging}");
                    Log.Info(string.Create(CultureInfo.InvariantCulture,
                        $"  after the warp: game time {Universe.GetElapsedTime().Seconds():F0} s, "
                        + $"still warping {Universe.IsAutoWarpActive}"));
                    if (Universe.IsAutoWarpActive) Universe.AutoWarpStop(true);
                    hud.ForceFlight = false;
                    // The buttons return to their places and sizes.
                    Settings.SetPlace("tl", new(0.4f, 0.4f));
                    Settings.SetPanelScale("br", 1.6f);
                    Settings.Panels = true;
                    Log.Info($"CLICK btn:reset -> {hud.Click("btn:reset") && hud.Click("btn:reset")}, "
                        + $"tl place {(Settings.Place("tl") is null ? "default" : "moved")}, "
                        + $"br size {Settings.PanelScale("br"):F1}, panels {Settings.Panels}");
                    // A game alert, the same kind it raises itself when something needs the player.
                    TimedAlert.CreateWarning("Test kitten: Oxygen runs out in 1h 20m.", 12d);
                    Log.Info($"CLICK btn:plane -> {hud.Click("btn:plane")}, airplane now {Settings.Plane}");
                    Next(t);
                    break;
                }
                case 32:
                    if (!Shot(t, hud, "airplane mode, on the craft", 3)) break;
                    // The same airplane mode is pictured once on the craft and once with the
                    // panels style.
                    Settings.Panels = true;
                    Next(t);
                    break;
                case 33:
                    if (!Shot(t, hud, "airplane mode, navball as a panel", 3)) break;
                    Settings.Panels = false;
                    // The rocket click is logged, then the craft gets a 260 km by 35,786 km
                    // ellipse for the orbit panel, and step 34 gives it an escape path.
                    Log.Info($"CLICK btn:rocket -> {hud.Click("btn:rocket")}, airplane now {Settings.Plane}");
                    hud.ForceNames = false;
                    // Then the orbit panel, on a long ellipse and then on an escape.
                    if (v is not null) Reorbit(v, 260_000, 35_786_000);
                    Next(t);
                    break;
                case 34:
                    if (!Shot(t, hud, "orbit panel, 260 km by 35786 km", 4)) break;
                    if (v is not null) Reorbit(v, 260_000, double.PositiveInfinity);
                    Next(t);
                    break;
                case 35:
                    if (Shot(t, hud, "orbit panel, escaping", 4)) Next(t);
                    break;
                case 36:
                    // Three panels minimized by their title bars, one closed outright.
                    hud.ForceNames = false;
                    // Names are cleared on every tick of the one-second wait, before the clicks.
                    if (t - _stepAt < 1) break;
                    Log.Info($"CLICK bar:min:tl -> {hud.Click("bar:min:tl")}, bar:min:bl -> {hud.Click("bar:min:bl")}, "
                        + $"bar:min:orb -> {hud.Click("bar:min:orb")}, bar:close:tr -> {hud.Click("bar:close:tr")}, "
                        + $"states tl {Settings.StateOf("tl")} bl {Settings.StateOf("bl")} orb {Settings.StateOf("orb")} tr {Settings.StateOf("tr")}");
                    Next(t);
                    break;
                case 37:
                    // Names forced on for the picture of the put-away panels, then the same again
                    // at rest.
                    hud.ForceNames = true;
                    // Forced on each tick before Shot, so the names are on for every tick until
                    // the picture is done.
                    if (!Shot(t, hud, "three panels minimized, one closed, the panel menu open", 2.2)) break;
                    hud.ForceNames = false;
                    Next(t);
                    break;
                case 38:
                    if (!Shot(t, hud, "the same at rest: minimized icons, the menu shut", 2.2)) break;
                    hud.ForceNames = true;
                    Next(t);
                    break;
                case 39:
                    // Two panels opened from their title bars and two from the panel menu.
                    if (t - _stepAt < 0.6) break;
                    Log.Info($"CLICK bar:open:tl -> {hud.Click("bar:open:tl")}, bar:open:bl -> {hud.Click("bar:open:bl")}, "
                        + $"menu:panel:spatialhud:tr -> {hud.Click("menu:panel:spatialhud:tr")}, "
                        + $"menu:panel:spatialhud:orb -> {hud.Click("menu:panel:spatialhud:orb")}, "
                        + $"states tl {Settings.StateOf("tl")} bl {Settings.StateOf("bl")} orb {Settings.StateOf("orb")} tr {Settings.StateOf("tr")}");
                    hud.ForceNames = false;
                    Next(t);
                    break;
                case 40:
                    if (Shot(t, hud, "every panel open again", 2.2)) Next(t);
                    break;
                // Puts back the camera control and the settings the steps changed, then passes
                // with the picture count.
                default:
                    _aim = false;
                    Settings.Panels = false;
                    Settings.Plane = false;
                    Settings.VehicleScale = false;
                    Settings.ResetPanels();
                    Finish(true, $"took {_shots} pictures");
                    break;
            }
        }
        catch (Exception e) { Finish(false, $"step {_step}: {e}"); }
    }

    /// <summary>
    /// Returns the first vehicle in the system's order that is not the given one and not disposed,
    /// or null when there is none.
    /// </summary>
    static Vehicle? OtherVehicle(Vehicle v)
    {
        foreach (var a in Universe.CurrentSystem!.All)
            if (a is Vehicle other && other != v && !other.IsDisposed) return other;
        return null;
    }

    /// <summary>
    /// A 150 m/s burn ten minutes ahead on the vehicle's own plan, so the flight panel's burn
    /// readout has a plan to show.
    /// </summary>
    static void PlanBurn(Vehicle v)
    {
        // Any exception is logged and the burn is skipped, so the step that called it carries on
        // without a plan.
        try
        {
            // Game time 600 s ahead; the true anomaly at that moment gives the orbit point where
            // the burn is placed.
            var at = Universe.GetElapsedTime() + 600;
            var timeSince = v.Orbit.GetTimeSincePeriapsisThisOrbit(at);
            var nu = v.Orbit.GetTrueAnomaly(timeSince);
            var node = new OrbitPointCce(v.Orbit.GetPositionCce(nu), timeSince, new UniverseTime(600), nu, false);
            // The burn is attached to the first patch of the craft's flight plan, so an empty plan
            // means there is nothing to hang it on.
            if (v.FlightPlan.Patches.Count == 0)
            {
                Log.Info("PLAN BURN: the craft has no flight plan to hang it on");
                return;
            }
            // Delta-v vector (150, 0, 0), which the log line below reports as prograde; it is
            // queued to the flight computer with AddBurn set.
            var burn = Burn.Create(node, at.Seconds(), new double3(150, 0, 0), v.FlightPlan.Patches[0], v);
            InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData
            {
                FlightComputer = v.FlightComputer,
                Burn = burn,
                AddBurn = true,
            });
            Log.Info(string.Create(CultureInfo.InvariantCulture,
                $"PLAN BURN 150 m/s prograde at game time {at.Seconds():F0} s"));
        }
        catch (Exception e) { Log.Error("plan burn: " + e.Message); }
    }

    /// <summary>
    /// Puts the craft, by teleport, on an orbit with the given periapsis and apoapsis, starting
    /// at periapsis. An infinite apoapsis gives a speed 15% over escape.
    /// </summary>
    static void Reorbit(Vehicle v, double periapsisAlt, double apoapsisAlt)
    {
        // A vehicle without a parent body is left where it is and nothing is logged.
        var parent = v.Parent;
        if (parent is null) return;
        var up = v.Orbit.StateVectors.PositionCci;
        // Same direction setup as step 2: the current radial direction becomes periapsis, and the
        // velocity is horizontal along Z × radial.
        var radial = up.Length() > 1 ? up.Normalized() : double3.UnitX;
        var along = double3.Cross(double3.UnitZ, radial);
        along = along.Length() < 1e-6 ? double3.UnitY : along.Normalized();
        double mu = 6.6743e-11 * parent.Mass;
        double rp = parent.MeanRadius + periapsisAlt;
        // Vis-viva at periapsis, v² = μ(2/rp − 2/(rp + ra)) with ra = mean radius + apoapsis
        // altitude; equal altitudes give sqrt(μ/rp), a circular orbit. An infinite apoapsis
        // instead uses 1.15 × escape speed sqrt(2μ/rp), and the log shows that apoapsis as
        // Infinity.
        double speed = double.IsInfinity(apoapsisAlt)
            ? 1.15 * Math.Sqrt(2 * mu / rp)
            : Math.Sqrt(mu * (2 / rp - 2 / (rp + parent.MeanRadius + apoapsisAlt)));
        var orbit = Orbit.CreateFromStateCci(parent, Universe.GetElapsedTime(),
            radial * rp, along * speed, v.Orbit.OrbitLineColor);
        InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData { Vehicle = v, Orbit = orbit });
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"TELEPORT to periapsis {periapsisAlt:F0} m, apoapsis {apoapsisAlt:F0} m, at {speed:F0} m/s"));
    }

    /// <summary>
    /// The narrated tour: a slow pan around the craft and a caption for each thing on screen,
    /// with the clicks behind them.
    /// </summary>
    static void Film(Hud hud, Vehicle? v, double t, double dt)
    {
        // Called every tick of step 4 in the film run; losing the craft fails the run.
        if (v is null) { Finish(false, "craft lost"); return; }
        // A settle a little longer than the stills take.
        if (t - _stepAt < 5) return;
        // The first playing tick fixes film time zero and builds a fresh script, so every entry's
        // time counts from here.
        if (_filmStart < 0) { _filmStart = t; _script = BuildScript(); Log.Info("FILM START"); }
        double ft = _filmClock = t - _filmStart;

        // A slow pan around the craft.
        _az = 0.6 + 0.085 * ft;
        // The pan: azimuth grows 0.085 rad per second, about 7.3 rad, more than a full turn, by 86
        // s, and elevation swings ±0.16 around -0.22 with a period of about 57 s. Between 56 and
        // 66 s the distance power also goes from 3 to 7.5 at 61 s and back.
        _el = -0.22 + 0.16 * Math.Sin(ft * 0.11);

        // Runs every entry whose time has passed, so a long frame catches up on several at once in
        // order.
        while (_script is not null && _filmNext < _script.Count && ft >= _script[_filmNext].t)
        {
            var (at, caption, act) = _script[_filmNext++];
            // An empty caption keeps the previous line on screen.
            if (caption.Length > 0) _caption = caption;
            // A failing action is logged and the film continues with the next entry.
            try { act(hud, v); }
            catch (Exception e) { Log.Error($"film step at {at}: {e.Message}"); }
        }

        // Out and back in while the sphere takes the vehicle's size.
        if (ft >= 56 && ft < 66)
            _dist = 3 + 4.5 * Math.Sin((ft - 56) / 10 * Math.PI);

        // Each panel moved and sized by its grip, one after another, then the navball's fade.
        float step = (float)Math.Clamp(dt, 0, 0.05);
        // The drags are per-second rates scaled by the frame time, clamped to 0.05 s so one slow
        // frame cannot jump a grip. At 20 frames a second or faster, the 2.5 s move adds up to
        // about (-475, -275) pixels; slower frames move it less in total.
        if (ft >= 70 && ft < 72.5) hud.DragBy("btn:move", new Vector2(-190, -110) * step);
        if (ft >= 72.5 && ft < 74) hud.DragBy("btn:scale", new Vector2(46, 0) * step);
        if (ft >= 74 && ft < 75.5) hud.DragBy("btn:move:tr", new Vector2(-220, 240) * step);
        if (ft >= 75.5 && ft < 76.5) hud.DragBy("btn:move:bl", new Vector2(390, -180) * step);
        if (ft >= 76.5 && ft < 77.5) hud.DragBy("btn:scale:bl", new Vector2(110, 0) * step);
        if (ft >= 77.5 && ft < 79) hud.DragBy("btn:fade", new Vector2(-52, 0) * step);

        // The caption sits high while the attitude list is open.
        _captionHigh = hud.MenuOpen;
        // The caption is drawn on every film tick, since nothing persists it between frames.
        DrawCaption();

        // The tour stops, and the views and the panels go back the way the player keeps them.
        if (ft >= 86)
        {
            // At 86 s the film resets aiming, the caption, the panel and sphere settings and the
            // HUD flags, then passes.
            _aim = false;
            _caption = "";
            Settings.Panels = false;
            Settings.VehicleScale = false;
            Settings.ResetPanels();
            hud.ForceNames = false;
            hud.MenuOpen = false;
            Finish(true, "the tour played to its end");
        }
    }

    /// <summary>Sent the way the HUD's own buttons send it.</summary>
    static void Input(Vehicle v, Enum value, bool toggle = false) =>
        InputEvents.FlightComputerInputBuffer.Add(new InputEvents.FlightComputerInputData
        { Vehicle = v, Toggle = toggle, EnumValue = value, Sound = null });

    /// <summary>One spoken line and the click behind it. An empty caption keeps the last one shown.</summary>
    static List<(double t, string caption, Action<Hud, Vehicle> act)> BuildScript() => new()
    {
        (0, "SpatialHud: the navball is a sphere around the craft", (h, v) => { _dist = 3; }),
        (6, "Click a marker to hold that direction", (h, v) => { }),
        (8, "", (h, v) => Log.Info($"film: hold prograde -> {h.Click("mark:pro")}")),
        (16, "Names and buttons appear under the pointer", (h, v) => h.ForceNames = true),
        (23, "The navball's frame, along the top: SURF", (h, v) => { h.ForceNames = false; v.SetNavBallFrame(VehicleReferenceFrame.Surface); }),
        (26, "The navball's frame, along the top: ORBT", (h, v) => v.SetNavBallFrame(VehicleReferenceFrame.CelestialOrbital)),
        (29, "The navball's frame, along the top: OVEL", (h, v) => v.SetNavBallFrame(VehicleReferenceFrame.OrbitalVelocity)),
        (32, "Stages use the game's own symbols. Click the strip to fire the next", (h, v) => { }),
        (34, "", (h, v) => Log.Info($"film: stage -> {h.Click("stage:strip")}")),
        (37, "Throttle: red while the engine is shut down", (h, v) => { }),
        (40, "White while it runs. Thrust, g-load and tanks follow", (h, v) => Input(v, VehicleEngine.TurnOn)),
        (48, "Shut down again", (h, v) => Input(v, VehicleEngine.TurnOff)),
        (50, "ALL fans every attitude option out along the rim", (h, v) => h.MenuOpen = true),
        (56, "SETTINGS: the sphere at the vehicle's own size", (h, v) => { h.MenuOpen = false; Settings.VehicleScale = true; }),
        (66, "SETTINGS: the second style, five movable panels", (h, v) =>
        {
            // Undoes the 56 s entry's vehicle-size sphere and resets the distance that the 56–66 s
            // swing left behind.
            Settings.VehicleScale = false;
            _dist = 3;
            Settings.Panels = true;
        }),
        (70, "Grips move each panel, set its size, and fade the navball's backing", (h, v) => { }),
        (79, "Back on the craft", (h, v) => { Settings.Panels = false; Settings.ResetPanels(); }),
    };

    /// <summary>The caption high on the picture while a menu is open, low at its edge otherwise.</summary>
    static bool _captionHigh;

    /// <summary>
    /// The spoken line at the edge of the picture, light text on a dark strip so it reads over
    /// a bright ground.
    /// </summary>
    static void DrawCaption()
    {
        // Nothing is drawn for an empty caption or when there is no main viewport.
        if (_caption.Length == 0 || Program.MainViewport is not { } vp) return;
        // Scaled to the viewport height against 1080 and clamped: 2160 gives 2.0, clamped to 1.7
        // (40.8 px text); 720 gives about 0.67, raised to 0.8 (19.2 px).
        float scale = Math.Clamp(vp.Size.Y / 1080f, 0.8f, 1.7f);
        float size = 24f * scale;
        var textSize = ImGui.CalcTextSize(_caption, false, -1.0f);
        // CalcTextSize measures at the font's current size, which is not the size the caption
        // renders at, so the width is scaled from it.
        float width = textSize.X * size / MathF.Max(1.0f, ImGui.GetFontSize());
        // Centred horizontally; placed 150 scaled pixels from the top when high, 64 scaled pixels
        // above the bottom otherwise.
        float x = vp.Position.X + vp.Size.X * 0.5f - width * 0.5f;
        float y = _captionHigh ? vp.Position.Y + 150f * scale : vp.Position.Y + vp.Size.Y - 64f * scale;
        var list = ImGui.GetForegroundDrawList(ImGui.GetMainViewport());
        // The backing strip pads the text by 16 px on each side and 9 px above and below, with
        // rounded corners of radius 4.
        list.AddRectFilled(new float2(x - 16, y - 9), new float2(x + width + 16, y + size + 9),
            new ImColor8(8, 11, 18, 215), 4.0f, 0);
        // Drawn on the foreground list so it sits over the game and the HUD's own windows.
        list.AddText(ImGui.GetFont(), size, new float2(x, y), new ImColor8(230, 235, 242, 255), _caption);
    }

    /// <summary>
    /// A free kitten in the first free seat: the vehicle marked launched, the kitten seated by
    /// its name hash and, once it sits as pilot, put on the mission.
    /// </summary>
    static void SeatPilot(Vehicle v)
    {
        // Exceptions are logged as information only, so a failed seating never stops the scenario.
        try
        {
            foreach (var kitten in Universe.KittenRoster.Kittens)
            {
                // Only the first kitten that is unassigned, not retired and not killed is tried;
                // the method returns after it whatever the seat result.
                if (kitten.AssignedToVehicle || kitten.Retired || kitten.Kia) continue;
                // The vehicle is marked launched before the crew is added, even when the seating
                // then fails.
                v.MarkLaunched();
                var result = v.AddCrewToFirstAvailableSeat(kitten.NameHash);
                // The mission starts only when the seat result is PilotSeated; other results are
                // just logged.
                if (result == CrewSeatResult.PilotSeated) kitten.StartMission(v.Id);
                Log.Info($"PILOT {kitten.Name}: {result}");
                return;
            }
            // Reached only when the roster has no eligible kitten at all.
            Log.Info("PILOT not seated: no free kitten in the roster");
        }
        catch (Exception e) { Log.Info("PILOT not seated: " + e.Message); }
    }
}
