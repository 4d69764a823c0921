/*
 * Tests that drive the SpatialHud mod the way the game does. Each test builds a small flight scene
 * in static game state, loads the mod through its before-main and all-mods-loaded steps, and runs
 * frames that call its after-GUI step. It then checks the results: draw commands, hit regions,
 * flight-computer input, settings-file text and log lines. Universe, Program, Settings,
 * GaugeCanvas.AllCanvases and PanelMenu.Entries are static and outlive each test, so tests rebuild
 * or clear what they rely on and end with OnUnload.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using SpatialHud;
using Xunit;

namespace SpatialHud.Tests;

/// <summary>
/// xUnit runs the tests of one class one after another, and that matters here because they all
/// share the static game and mod state.
/// </summary>
public class LifecycleTests
{
    // The mod fixes its documents folder on first use, so it is pointed at a temp folder first.
    static readonly string Docs = Path.Combine(Path.GetTempPath(), "spatialhud-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Path where the tests expect the mod's settings; the assertions read its "key = value" lines
    /// directly.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(Docs, "SpatialHud", "settings.txt");
    /// <summary>
    /// A static constructor runs before any test instance is created, so the variable is set before
    /// the mod first looks up its documents folder.
    /// </summary>
    static LifecycleTests() => Environment.SetEnvironmentVariable("SPATIALHUD_DOCUMENTS", Docs);

    /// <summary>
    /// Builds a scene with one body and a controlled vessel 400 km up, and returns that vessel.
    /// </summary>
    static Vehicle Fly()
    {
        var body = new Astronomical { Id = "Earth", Mass = 5.972e24, MeanRadius = 6.371e6 };
        // 6.771e6 m is the 6.371e6 m radius plus the 400e3 m altitude that is also set on the
        // navball data below.
        var v = new Vehicle { Id = "Ship", Parent = body, Position = new double3(6.771e6, 0, 0) };
        // Position and velocity are perpendicular (+X and +Y), so the orbit starts at an apsis;
        // 7670 m/s is close to circular speed at this radius.
        v.Orbit = Orbit.CreateFromStateCci(body, new UniverseTime(0), new double3(6.771e6, 0, 0), new double3(0, 7670, 0), 0);
        v.NavBallData.Altitude = 400e3;
        // A fresh system each call drops any bodies and vessels left over from the previous test.
        Universe.CurrentSystem = new StarSystem();
        Universe.CurrentSystem.All.Add(body);
        Universe.CurrentSystem.All.Add(v);
        var vp = new Viewport();
        // The camera sits 30 m behind the vessel on the X axis, so the craft is in view.
        vp.Camera = new Camera { Viewport = vp, Position = v.Position - new double3(30, 0, 0) };
        Program.MainViewport = vp;
        Program.ControlledVehicle = v;
        return v;
    }

    /// <summary>
    /// Calls the two startup hooks in the same order as the loader, before any frame runs.
    /// </summary>
    static SpatialHudMod Load()
    {
        var mod = new SpatialHudMod();
        mod.OnBeforeMain();
        mod.OnAllModsLoaded();
        return mod;
    }

    /// <summary>
    /// Reads the private _hud field by reflection; if the field is renamed, GetField returns null
    /// and this throws a NullReferenceException.
    /// </summary>
    static Hud HudOf(SpatialHudMod mod) =>
        (Hud)typeof(SpatialHudMod).GetField("_hud", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mod)!;

    /// <summary>One frame as the game runs it: its alerts first, then the mods' after-GUI step.</summary>
    static void Frame(SpatialHudMod mod, string? alert = null, double dt = 1 / 60.0)
    {
        ImGui.NewFrame((float)dt);
        if (alert != null) Alert.DrawCenteredAlertText(0f, alert, 0xFFFFFF, 1f, out _, out _);
        mod.OnAfterGui(dt);
        ImGui.EndFrame();
    }

    /// <summary>
    /// Background commands come first, then foreground commands, so tests can search one array.
    /// </summary>
    static DrawCmd[] Drawn() => ImGui.Background.Cmds.Concat(ImGui.Foreground.Cmds).ToArray();

    [Fact]
    public void LifecycleWritesFilesHidesGaugesAndDraws()
    {
        // The canvas is registered before Load, so the mod can find and hide it.
        var navball = new GaugeCanvas("Navball");
        GaugeCanvas.AllCanvases.Add(navball);
        Fly();
        var mod = Load();
        var texts = 0;
        for (var i = 0; i < 3; i++)
        {
            Frame(mod);
            // Text commands are counted over three frames, so the check passes if text appears in
            // any of them.
            texts += Drawn().Count(c => c.Text != null);
        }
        Assert.False(navball.Enabled);
        Assert.True(texts > 0);
        mod.OnUnload();
        // Unload must give back the gauge that the mod disabled.
        Assert.True(navball.Enabled);
        Assert.True(File.Exists(SettingsFile));
        Assert.True(File.Exists(Path.Combine(Docs, "logs", "SpatialHud.log")));
    }

    [Fact]
    public void GameAlertIsRestyledBelowTheGlanceLine()
    {
        Fly();
        var mod = Load();
        // A first frame without the alert lets the glance line settle before the alert frame.
        Frame(mod);
        Frame(mod, "LOW POWER");
        var cmds = Drawn();
        // The glance line's altitude is the topmost "400 km"; the alert drawn at cursor 0 sits below it.
        var glance = cmds.Where(c => c.Text == "400 km").Min(c => c.Pts[0].Y);
        var alert = cmds.First(c => c.Text == "LOW POWER").Pts[0].Y;
        // "Below" means a larger Y; the 16-pixel margin keeps the alert clear of the glance text.
        Assert.True(alert > glance + 16, $"alert at {alert}, glance at {glance}");
        mod.OnUnload();
    }

    [Fact]
    public void OrbitAndFlightPanelsReadTheOrbitAndTarget()
    {
        var v = Fly();
        var station = new Vehicle { Id = "Station", Parent = v.Parent };
        // The station is 20e3 m from the ship along Y, which gives the expected "20.0 km" target
        // distance.
        station.Orbit = Orbit.CreateFromStateCci(v.Parent!, new UniverseTime(0), new double3(6.771e6, 20e3, 0), new double3(-20, 7665, 0), 0);
        v.Target = station;
        var mod = Load();
        Frame(mod);
        // Texts are collected before the target is cleared and the mod unloaded.
        var texts = Drawn().Select(c => c.Text).ToHashSet();
        v.Target = null;
        mod.OnUnload();
        // 7670 m/s at 6771 km round this body gives a periapsis 391 km up and a period of 1h 32m.
        Assert.Superset(new[] { "PE", "391 km", "1h 32m", "STATION", "20.0 km" }.ToHashSet(), texts);
    }

    [Fact]
    public void NavSphereMarkersFramesAndSnapBack()
    {
        var v = Fly();
        // 1800 kg of LOX shows as "1.80 t".
        v.Parts.Resources.Add(new() { Name = "LOX", Mass = 1800, Capacity = 2400 });
        var mod = Load();
        var hud = HudOf(mod);
        hud.ForceNames = true;
        Frame(mod);
        Frame(mod);
        Assert.Superset(new[] { "ACCEL", "LOX", "1.80 t" }.ToHashSet(), Drawn().Select(c => c.Text).ToHashSet());
        // The buffer is cleared so that Assert.Single sees only the input sent by this click.
        InputEvents.FlightComputerInputBuffer.Clear();
        Assert.True(hud.Click("mark:pro"));
        Assert.Equal(FlightComputerAttitudeTrackTarget.ProgradeVelocity, Assert.Single(InputEvents.FlightComputerInputBuffer).EnumValue);
        Assert.True(hud.Click("frame:SURF"));
        Assert.Equal(VehicleReferenceFrame.Surface, v.NavBallData.Frame);

        // Dragged off the craft into panels, then held back over it for two seconds.
        Assert.True(hud.DragBy("btn:move", new(-300, -100)));
        Assert.True(Settings.Panels);
        Frame(mod);
        // Hit regions come from the last frame, so the grip is looked up after a Frame call.
        var grip = hud.Hits.Single(h => h.Id == "btn:move");
        ImGui.MousePos = new((grip.Min.X + grip.Max.X) / 2, (grip.Min.Y + grip.Max.Y) / 2);
        Frame(mod);
        ImGui.MouseDown = true;
        Frame(mod);
        // Moving by (+300, +100) undoes the earlier (-300, -100) drag and puts the grip back over
        // the craft.
        ImGui.MousePos = new(ImGui.MousePos.X + 300, ImGui.MousePos.Y + 100);
        // 25 frames of 0.1 s hold it there for 2.5 s, past the two seconds needed.
        for (var i = 0; i < 25; i++) Frame(mod, dt: 0.1);
        ImGui.MouseDown = false;
        Assert.False(Settings.Panels);
        mod.OnUnload();
    }

    [Fact]
    public void AirplaneModeDrawsLadderAndBankInsteadOfOrbitMarkers()
    {
        var v = Fly();
        // Rolled 30 degrees right, with the ball's frame held level.
        v.Helm2Cce = doubleQuat.CreateFromAxisAngle(double3.UnitX, Math.PI / 6);
        // Rotating the ball frame by the opposite angle cancels the roll for the ball, while the
        // 30-degree bank still shows as "+30°".
        v.NavBallData.Navball2Helm = doubleQuat.CreateFromAxisAngle(double3.UnitX, -Math.PI / 6);
        var mod = Load();
        var hud = HudOf(mod);
        Frame(mod);
        Assert.True(hud.Click("btn:plane"));
        Frame(mod);
        Assert.Superset(new[] { "-10", "10", "80", "+30\u00b0" }.ToHashSet(), Drawn().Select(c => c.Text).ToHashSet());
        // In airplane mode no orbit-marker hit regions ("mark:" ids) are recorded.
        Assert.DoesNotContain(hud.Hits, h => h.Id.StartsWith("mark:"));
        Assert.True(hud.Click("btn:rocket"));
        Frame(mod);
        Assert.Contains(hud.Hits, h => h.Id == "mark:pro");
        mod.OnUnload();
    }

    [Fact]
    public void CrewPanelMovesAKittenSendsEvaAndRaisesItsAlert()
    {
        var v = Fly();
        // The kitten's hash 7 ties the roster entry to the Pilot seat; the Spare seat starts
        // empty.
        Universe.KittenRoster.Kittens.Add(new KittenRosterEntryData { Name = "Bill", NameHash = 7 });
        v.Parts.Seats.AddRange([new IVASeat { Name = "Pilot", AssignedKittenHash = 7 }, new IVASeat { Name = "Spare" }]);
        var mod = Load();
        var hud = HudOf(mod);
        Frame(mod);
        Frame(mod);
        // Settings persist across tests, so the crew panel is toggled open only if it is still
        // closed.
        if (!Settings.CrewOpen) Assert.True(hud.Click("bar:toggle:bl"));
        Frame(mod);
        Assert.Contains("BILL", Drawn().Select(c => c.Text));
        Assert.True(hud.Click("crew:move"));
        Frame(mod);
        Assert.True(hud.Click("crew:seat:0"));
        // After the move click, seat 0's kitten ends up in seat index 1, the Spare seat.
        Assert.Equal(7ul, v.Parts.Seats[1].AssignedKittenHash);
        Frame(mod);
        Assert.True(hud.Click("crew:eva"));
        // EVADoor.Performed records each EVA; its last entry must name this vessel.
        Assert.Same(v, EVADoor.Performed[^1].Item1);
        v.NextCrewEvent = new CrewEvent { Stage = CrewStage.AutoThrow, Kitten = Universe.KittenRoster.Kittens[^1] };
        Frame(mod, dt: 0.25);
        // Two is the alert count the expected crew event raises on the crew panel's menu entry.
        Assert.Equal(2, PanelMenu.Entries.Single(e => e.Id == "spatialhud:bl").Alert());
        mod.OnUnload();
    }

    [Fact]
    public void AnotherModsScenarioRequestSuppressesTheHudUnlessItOnlySpawns()
    {
        var canvas = new GaugeCanvas("Altitude");
        GaugeCanvas.AllCanvases.Add(canvas);
        Fly();
        var request = Path.Combine(Docs, "logs", "other_scenario.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(request)!);
        // A request made only of "ship spawn" lines and blank lines still lets the HUD run, so the
        // gauge is hidden.
        File.WriteAllText(request, "ship spawn\n\n");
        var mod = Load();
        Frame(mod);
        Assert.False(canvas.Enabled);
        mod.OnUnload();
        // Adding a "burn 10" line makes the next load keep the HUD off.
        File.WriteAllText(request, "ship spawn\nburn 10\n");
        mod = Load();
        Frame(mod);
        // Deleting the request keeps later loads in this run from reading it.
        File.Delete(request);
        Assert.True(canvas.Enabled);
        // A HUD that stays off draws no text and leaves the gauge enabled.
        Assert.DoesNotContain(Drawn(), c => c.Text != null);
        Assert.Contains("SpatialHud stays off for this launch", File.ReadAllText(Path.Combine(Docs, "logs", "SpatialHud.log")));
        mod.OnUnload();
    }

    [Fact]
    public void ScenarioPlaySpawnsACraftSeatsAPilotAndHandsOff()
    {
        Universe.CurrentSystem = new StarSystem();
        Universe.CurrentSystem.All.Add(new Astronomical { Id = "Earth", Mass = 5.972e24, MeanRadius = 6.371e6 });
        // With no controlled vessel, the "play" scenario has to spawn a craft itself.
        Program.ControlledVehicle = null;
        // The roster holds one kitten, hash 42, and the final assertion expects it in seat 0.
        Universe.KittenRoster.Kittens.Clear();
        Universe.KittenRoster.Kittens.Add(new KittenRosterEntryData { Name = "Pilot", NameHash = 42 });
        var log = Path.Combine(Docs, "logs", "SpatialHud.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(Path.Combine(Docs, "logs", "spatialhud_scenario.txt"), "play");
        var mod = Load();
        // The scenario runs across frames, so frames are pumped until the log shows the handoff,
        // for at most 60 seconds.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!File.ReadAllText(log).Contains("SCENARIO HANDOFF") && DateTime.UtcNow < until)
        {
            Frame(mod);
            System.Threading.Thread.Sleep(20);
        }
        mod.OnUnload();
        var text = File.ReadAllText(log);
        Assert.Contains("SCENARIO HANDOFF", text);
        // The log must record the teleport to a 260 km orbit.
        Assert.Contains("TELEPORT to a 260000 m orbit", text);
        var v = Assert.IsType<Vehicle>(Program.ControlledVehicle);
        Assert.Contains(Universe.CurrentSystem.All, a => a == v);
        // The spawned craft must become the controlled vehicle, be part of the system and carry
        // the roster's pilot.
        Assert.Equal(42ul, v.Parts.Seats[0].AssignedKittenHash);
    }

    [Fact]
    public void CornerPanelRowsSendInput()
    {
        var v = Fly();
        var mod = Load();
        var hud = HudOf(mod);
        Frame(mod);
        Frame(mod);
        // The RCS row is lit (drawn in white) only while RCS is on.
        bool Lit()
        {
            var h = hud.Hits.Single(h => h.Id == "ctl:RCS");
            // Only a white RCS text inside the ctl:RCS hit rectangle counts as the lit row.
            return Drawn().Any(c => c.Text == "RCS" && c.Col is { R: 255, G: 255, B: 255 } && c.Pts[0].X >= h.Min.X && c.Pts[0].X <= h.Max.X && c.Pts[0].Y >= h.Min.Y && c.Pts[0].Y <= h.Max.Y);
        }
        Assert.False(Lit());
        v.FlightComputer.RCSMode = FlightComputerRCSMode.Enabled;
        Frame(mod);
        Assert.True(Lit());
        InputEvents.FlightComputerInputBuffer.Clear();
        Assert.True(hud.Click("ctl:RCS"));
        var sent = Assert.Single(InputEvents.FlightComputerInputBuffer);
        // With RCS on, a click sends Disabled with Toggle set, not a plain Enabled.
        Assert.Equal(FlightComputerRCSMode.Disabled, sent.EnumValue);
        Assert.True(sent.Toggle);
        var was = Program.DisplayGameTime;
        Assert.True(hud.Click("time:mode"));
        // The time:mode button flips the game-time display flag.
        Assert.NotEqual(was, Program.DisplayGameTime);
        mod.OnUnload();
    }

    [Fact]
    public void RingMenuModeSendsFlightComputerInput()
    {
        var v = Fly();
        var mod = Load();
        var hud = HudOf(mod);
        Frame(mod);
        // ctl:ALL opens the ring menu; the next frame lays out its menu: hit regions.
        Assert.True(hud.Click("ctl:ALL"));
        Frame(mod);
        InputEvents.FlightComputerInputBuffer.Clear();
        Assert.True(hud.Click("menu:SURFUP"));
        var sent = Assert.Single(InputEvents.FlightComputerInputBuffer);
        Assert.Equal(FlightComputerAttitudeTrackTarget.SurfaceUp, sent.EnumValue);
        // The input is addressed to the controlled vessel from Fly.
        Assert.Same(v, sent.Vehicle);
        Assert.True(hud.Click("menu:close"));
        Assert.False(hud.MenuOpen);
        mod.OnUnload();
    }

    [Fact]
    public void HudOffRestoresGaugesAndOnButtonBringsItBack()
    {
        var canvas = new GaugeCanvas("Telemetry");
        GaugeCanvas.AllCanvases.Add(canvas);
        Fly();
        var mod = Load();
        var hud = HudOf(mod);
        Frame(mod);
        Assert.False(canvas.Enabled);
        Assert.True(hud.Click("btn:settings"));
        Frame(mod);
        // Turning the HUD off writes the settings file at once, before any further frame.
        Assert.True(hud.Click("menu:hudOff"));
        Assert.Contains("enabled = false", File.ReadAllText(SettingsFile));
        Frame(mod);
        // Gauges are given back on the frame after the HUD is turned off.
        Assert.True(canvas.Enabled);
        Assert.True(hud.Click("btn:on"));
        Assert.Contains("enabled = true", File.ReadAllText(SettingsFile));
        Frame(mod);
        // Turning the HUD back on hides the gauge again on the next frame.
        Assert.False(canvas.Enabled);
        mod.OnUnload();
    }

    [Fact]
    public void PanelModeMovesScalesMinimisesAndResets()
    {
        var v = Fly();
        var mod = Load();
        var hud = HudOf(mod);
        Frame(mod);
        Frame(mod);
        // A 40-pixel drag of the top panel's move grip stores a custom place for it.
        Assert.True(hud.DragBy("btn:move:top", new(40, 0)));
        Assert.NotNull(Settings.Place("top"));
        Assert.True(hud.DragBy("btn:scale:tl", new(50, 0)));
        // A 50-pixel drag on the scale grip takes tl's scale from 1 to 1.2.
        Assert.Equal(1.2f, Settings.PanelScale("tl"), 3);
        Assert.True(hud.Click("bar:min:tl"));
        Assert.Equal(1, Settings.StateOf("tl"));
        // Minimising sets the state to 1 and writes "panel_tl = minimized" at once.
        Assert.Contains("panel_tl = minimized", File.ReadAllText(SettingsFile));
        Frame(mod);
        // The menu-bar entry for the minimised panel brings it back to state 0.
        Assert.True(hud.Click("menu:panel:spatialhud:tl"));
        Assert.Equal(0, Settings.StateOf("tl"));
        Frame(mod);
        // The first click only arms the reset.
        Assert.True(hud.Click("btn:reset"));
        Assert.NotNull(Settings.Place("top"));
        Frame(mod);
        // The second reset click, after a frame, clears places and scales.
        Assert.True(hud.Click("btn:reset"));
        Assert.Null(Settings.Place("top"));
        Assert.Equal(1f, Settings.PanelScale("tl"));
        Frame(mod);
        Assert.True(hud.Click("btn:plane"));
        Assert.True(Settings.Plane);
        // Plane mode switches the navball to the EnuBody frame.
        Assert.Equal(VehicleReferenceFrame.EnuBody, v.NavBallData.Frame);
        Assert.True(hud.Click("btn:rocket"));
        Assert.Contains("mode = rocket", File.ReadAllText(SettingsFile));
        mod.OnUnload();
    }

    [Fact]
    public void SettingsFileChangesOnDiskAreReadBack()
    {
        Fly();
        var mod = Load();
        Settings.SetPlace("tl", new(0.25f, 0.25f));
        Settings.Save();
        // Frames of one second each give the mod time to check the file on disk.
        Frame(mod, dt: 1);
        Frame(mod, dt: 1);
        var text = File.ReadAllText(SettingsFile).Replace("scale = 1", "scale = 1.5");
        File.WriteAllText(SettingsFile, string.Join("\n", text.Split('\n').Where(l => !l.StartsWith("place_tl"))));
        // The write time is moved a minute ahead so the edited file reads as changed.
        File.SetLastWriteTimeUtc(SettingsFile, DateTime.UtcNow.AddMinutes(1));
        Frame(mod, dt: 1);
        Frame(mod, dt: 1);
        // The file's scale edit reaches Settings after the following frames.
        Assert.Equal(1.5f, Settings.Scale);
        // A deleted place line puts the panel back where it started.
        Assert.Null(Settings.Place("tl"));
        File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace("scale = 1.5", "scale = 1"));
        // A further minute ahead keeps the second edit newer than the first.
        File.SetLastWriteTimeUtc(SettingsFile, DateTime.UtcNow.AddMinutes(2));
        Frame(mod, dt: 1);
        Frame(mod, dt: 1);
        Assert.Equal(1f, Settings.Scale);
        mod.OnUnload();
    }

    [Fact]
    public void RegisteredPanelShowsInTheMenuBarAndToggles()
    {
        Fly();
        var mod = Load();
        var hud = HudOf(mod);
        var state = 0;
        // The lambdas hand the test's state variable to the menu; the last one reports zero
        // alerts.
        PanelMenu.Register("other:panel", "OTHER", "orbit", () => state, s => state = s, () => 0);
        Frame(mod);
        Assert.True(hud.Click("menu:panel:other:panel"));
        // Clicking a closed entry (state 0) sets state 2, and the second click sets it back to 0.
        Assert.Equal(2, state);
        Frame(mod);
        Assert.True(hud.Click("menu:panel:other:panel"));
        Assert.Equal(0, state);
        // The static registry is cleared so other tests do not find this entry.
        PanelMenu.Entries.Clear();
        mod.OnUnload();
    }
}
