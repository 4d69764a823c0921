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
    /// A craft with one free seat, landed on the system's first body, added to the system and
    /// flown; step 0 then finds it as the controlled vehicle.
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
