/*
 * Scenario's other part: putting a craft in the universe when none is flown, and logging what the
 * HUD shows of a vehicle.
 */
#nullable enable

using System;
using System.Globalization;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

internal static partial class Scenario
{
    /// <summary>
    /// A craft with one free seat, two tanks and two stages (the next with an engine), landed on
    /// the system's first body, added to the system and flown; step 0 then finds it as the
    /// controlled vehicle.
    /// </summary>
    static void Spawn()
    {
        var system = Universe.CurrentSystem!;
        var home = system.All.Find(a => a is not Vehicle);
        if (home is null) { Log.Info("SPAWN: no body to put a craft on"); return; }
        var up = double3.UnitX * home.MeanRadius;
        var v = new Vehicle { Id = "SpatialHud test", Parent = home, Position = home.Position + up };
        v.Orbit = Orbit.CreateFromStateCci(home, Universe.GetElapsedTime(), up, default, 0);
        v.Props.Situation = Situation.Landed;
        v.Parts.Seats.Add(new IVASeat { Name = "Pilot" });
        v.Parts.Resources.AddRange([new() { Name = "LOX", Mass = 1800, Capacity = 2400 }, new() { Name = "RP-1", Mass = 700, Capacity = 1000 }]);
        v.Parts.SequenceList.Sequences = [new() { Number = 1, Slots = [(new EngineController(), new Part())] },
            new() { Number = 2, Slots = [(new Decoupler(), new Part())] }];
        v.Parts.PerformanceSequences = new() { TotalDeltaV = 1500, PerformanceSequences = [new() { Isp = 320, Twr = 1.2, DeltaV = 1500 }, new()] };
        system.All.Add(v);
        Program.ControlledVehicle = v;
        Log.Info($"SPAWN craft '{v.Id}' on '{home.Id}'");
    }

    /// <summary>What the HUD reads of the craft at a picture: place, orbit, frame, autopilot, target and burn.</summary>
    static void Describe(Vehicle? v)
    {
        if (v is null) { Log.Info("  craft: none"); return; }
        var fc = v.FlightComputer;
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"  craft '{v.Id}' {v.Props.Situation}, altitude {v.NavBallData.Altitude:F0} m, periapsis {v.Orbit.PeriapsisAltitude:F0} m, "
            + $"speed {v.Orbit.StateVectors.VelocityCci.Length():F0} m/s, frame {v.NavBallData.Frame}, "
            + $"autopilot {fc.AttitudeMode} {fc.AttitudeTrackTarget}, target '{v.Target?.Id}', "
            + $"burn {(fc.Burn is { } b ? Hud.Speed(b.DeltaV.Length()) : "none")}"));
    }
}
