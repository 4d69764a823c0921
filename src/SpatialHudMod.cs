/*
 * Decides once per launch whether to run by scanning the logs folder for other mods' scenario
 * files, both at construction and before main; any file that does more than spawn craft sets a
 * flag that keeps everything off. Once all mods have loaded, it installs the alert patches unless
 * that flag is set, and loads its own scenario. Each frame it refreshes settings, works out
 * whether a live vehicle is being flown outside the editor, hides or restores the replaced stock
 * gauges, and draws either the HUD or its off switch. Gauges it hid are tracked so that only those
 * are re-enabled, and the engine control canvas is pointed at the burn canvas while the gauges are
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using StarMap.API;
using KSA;

namespace SpatialHud;

/// <summary>
/// Entry point. Wires the HUD to KSA lifecycle events.
/// </summary>
[StarMapMod]
public sealed class SpatialHudMod
{
    /// <summary>
    /// Set when another mod's scenario file is found in the logs folder. The
    /// HUD, its patches and the gauge hiding stay off for the rest of the
    /// launch. A file whose lines all end in " spawn" does not count.
    /// </summary>
    private bool _suppressed;

    public SpatialHudMod()
    {
        // Scanning at construction catches a scenario file that is already present.
        LookForOtherTests();
    }

    /// <summary>Catches a test that starts after this mod has loaded.</summary>
    [StarMapBeforeMain]
    public void OnBeforeMain()
    {
        // A later scan can only set the flag, never clear it, so once suppressed the mod stays
        // off.
        LookForOtherTests();
    }

    private void LookForOtherTests()
    {
        try
        {
            var dir = Path.Combine(Log.UserDir, "logs");
            if (!Directory.Exists(dir))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(dir, "*_scenario.txt"))
            {
                // The mod's own scenario file is skipped, matched without regard to case.
                if (Path.GetFileName(file).Equals("spatialhud_scenario.txt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Blank lines are dropped first, so a file with no other lines gives zero lines
                // and counts as a test. For example, "ship spawn" plus a blank line counts as
                // spawn-only, while "ship spawn" plus "burn 10" suppresses the mod.
                var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray();
                if (lines.Length > 0 && lines.All(l => l.Trim().EndsWith(" spawn", StringComparison.OrdinalIgnoreCase)))
                {
                    Log.Info($"{Path.GetFileName(file)} only spawns a craft to fly; SpatialHud stays on");
                    continue;
                }
                // The message is logged only for the first matching file.
                if (!_suppressed)
                {
                    Log.Info($"another mod's test is starting ({Path.GetFileName(file)}); SpatialHud stays off for this launch");
                }
                _suppressed = true;
            }
        }
        catch (Exception e)
        {
            // A failure ends the scan, keeping whatever flag value was reached so far.
            Log.Error("looking for other tests: " + e.Message);
        }
    }

    [StarMapAllModsLoaded]
    public void OnAllModsLoaded()
    {
        Log.Info($"SpatialHud {typeof(SpatialHudMod).Assembly.GetName().Version} loaded");
        if (!_suppressed)
        {
            // When suppressed, no patches are installed, but the scenario is still loaded.
            Alerts.Patch(new Harmony("spatialhud"));
        }
        Scenario.Load();
    }

    /// <summary>
    /// Restores the stock gauges if this mod is ever unloaded.
    /// </summary>
    [StarMapUnload]
    public void OnUnload()
    {
        try
        {
            // Passing false puts back the canvases this mod hid and the original engine control
            // canvas.
            HideStockGauges(false);
        }
        catch (Exception e)
        {
            Log.Error("unload: " + e.Message);
        }
    }

    /// <summary>
    /// Runs each frame after the GUI: draws the HUD while a vehicle is flown
    /// outside the editor, or the off switch while the HUD is disabled.
    /// </summary>
    [StarMapAfterGui]
    public void OnAfterGui(double dt)
    {
        try
        {
            Settings.Refresh(dt);
            // The HUD is active only when all four hold: the setting is on, a vehicle exists and
            // is not disposed, no editor is open, and the mod is not suppressed.
            var active = Settings.Enabled && Program.ControlledVehicle is { IsDisposed: false } && Program.Editor == null && !_suppressed;
            HideStockGauges(active && Settings.HideStockGauges);
            Alerts.Active = active;
            if (active)
            {
                _hud.Draw(dt);
            }
            else if (Program.ControlledVehicle is { IsDisposed: false } && Program.Editor == null && !_suppressed && !Settings.Enabled)
            {
                _hud.DrawOff();
            }
            // Alerts sit below the HUD's glance area while the HUD is active, and at 0 otherwise.
            Alerts.Floor = active ? _hud.GlanceBottom : 0f;
            Scenario.Tick(_hud, dt);
        }
        catch (Exception e)
        {
            Log.ErrorOnce("frame", e);
        }
    }

    private readonly Hud _hud = new();
    /// <summary>
    /// Only canvases this mod turned off are re-enabled, so gauges the player had already closed
    /// stay closed.
    /// </summary>
    private readonly List<GaugeCanvas> _hidden = new();

    /// <summary>The stock gauges the HUD replaces.</summary>
    private static readonly HashSet<string> Replaced = new(
        new[]
        {
            "Navball", "EngineControl", "Telemetry", "Radiation",
            "AutopilotSettings", "Altitude", "Resources", "GameTime",
            "PitchYawRoll", "RendezvousControl", "BurnControl", "Sequence",
            "CrewPortraits",
        },
        StringComparer.Ordinal);

    private void HideStockGauges(bool hide)
    {
        if (hide)
        {
            foreach (var canvas in GaugeCanvas.AllCanvases)
            {
                if (canvas.AlwaysEnabled || !Replaced.Contains(canvas.Id))
                {
                    continue;
                }
                // When stock staging is in use, Sequence is forced on and is never added to the
                // hidden list.
                if (_hud.StockStaging && canvas.Id == "Sequence")
                {
                    // Stock staging stays in use, so its panel is kept on.
                    if (!canvas.Enabled)
                    {
                        canvas.SetEnabled(true);
                    }
                    continue;
                }
                if (canvas.Enabled)
                {
                    canvas.SetEnabled(false);
                    // The check keeps duplicates out, since a canvas the player re-enables is
                    // hidden again on the next frame.
                    if (!_hidden.Contains(canvas))
                    {
                        _hidden.Add(canvas);
                    }
                }
            }

            StandInForEngineControl(true);
        }
        else
        {
            StandInForEngineControl(false);
            if (_hidden.Count > 0)
            {
                foreach (var canvas in _hidden)
                {
                    canvas.SetEnabled(true);
                }
                _hidden.Clear();
            }
        }
    }

    private GaugeCanvas _engineCanvas;
    private bool _standingIn;

    private void StandInForEngineControl(bool on)
    {
        if (on)
        {
            // Use the burn canvas in place of the engine control canvas,
            // remembering the original so it can be put back.
            var shown = Program.BurnCanvas;
            // Returning when the swap is already in place keeps a repeat call from overwriting the
            // saved original with the burn canvas.
            if (shown == null || Program.EngineControlCanvas == shown)
            {
                return;
            }
            _engineCanvas = Program.EngineControlCanvas;
            Program.EngineControlCanvas = shown;
            _standingIn = true;
        }
        else if (_standingIn)
        {
            // Put the real canvas back if the stand-in is still in place,
            // then forget which one it was.
            if (Program.EngineControlCanvas == Program.BurnCanvas)
            {
                Program.EngineControlCanvas = _engineCanvas;
            }
            _engineCanvas = null;
            _standingIn = false;
        }
    }
}
