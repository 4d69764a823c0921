// Stand-in for the game (namespace KSA): the universe, vehicles, orbits, crew and input buffers that the mod
// reads and writes. Plain state the host sets, with real two-body maths where the mod asks for orbit figures.
using System;
using System.Collections.Generic;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

public static class Constants
{
    /// <summary>The game's documents folder: $SPATIALHUD_DOCUMENTS, else "documents" under the current directory.</summary>
    public static string DocumentsFolderPath =>
        Environment.GetEnvironmentVariable("SPATIALHUD_DOCUMENTS") is { Length: > 0 } d ? d
            : System.IO.Path.Combine(Environment.CurrentDirectory, "documents");
}

public enum CameraMode { Flight, Map }
public enum Situation { Landed, Splashed, Flying, Orbiting }
public enum VehicleReferenceFrame
{
    FixedInertial, Surface, EnuBody, Orbit, CelestialOrbital, OrbitVelocity, OrbitalVelocity, InertialVelocity,
    InertialReverseVelocity, Target, ToTarget, AwayFromTarget, Maneuver, ManeuverNode,
}
public enum FlightComputerAttitudeTrackTarget
{
    Disabled, SurfaceForward, SurfaceBackward, SurfaceUp, SurfaceDown, HorizonAhead, HorizonBehind, RadialOut,
    RadialIn, ProgradeVelocity, RetrogradeVelocity, Normal, AntiNormal, VelocityOut, VelocityIn, Target,
    TowardTarget, AwayFromTarget, AntiTargetVelocity, TargetAlign, ManeuverNodeDirection, AntiManeuverNodeDirection,
}
public enum FlightComputerAttitudeMode { Disabled, Track }
public enum FlightComputerBurnMode { Manual, Automatic }
public enum FlightComputerRCSMode { Disabled, Enabled }
public enum FlightComputerAction { FlipManeuver, WarpToBurn }
public enum FlightComputerAttitudeProfile { Relaxed, Balanced, Strict }
public enum FlightComputerManualThrustMode { Direct, Pulse }
public enum FlightComputerRollMode { Disabled, Enabled, Inverted }
public enum InputAction { Stage }

public readonly record struct UniverseTime(double S)
{
    public double Seconds() => S;
    public double Minutes => S / 60;
    public double Hours => S / 3600;
    public double Days => S / 86400;
    public double Years => S / (365 * 86400.0);
    public static UniverseTime operator +(UniverseTime t, double s) => new(t.S + s);
    public static UniverseTime operator -(UniverseTime a, UniverseTime b) => new(a.S - b.S);
}

public sealed class GaugeCanvas(string id, bool enabled = true)
{
    public static readonly List<GaugeCanvas> AllCanvases = [];
    public string Id = id;
    public bool Enabled = enabled, AlwaysEnabled;
    public void SetEnabled(bool on) => Enabled = on;
}

/// <summary>Projects camera-relative ("ego") points onto the viewport with a plain pinhole camera.</summary>
public sealed class Camera
{
    public double3 Position, Forward = double3.UnitX, Up = double3.UnitZ;
    public double FocalPx = 1000;
    public Viewport Viewport = null!;
    double3 Right => Double3Ex.Normalized(double3.Cross(Forward, Up));
    public double3 GetForwardEcl() => Forward;
    public double3 GetUpEcl() => Up;
    public double3 GetRightEcl() => Right;
    public double3 GetPositionEgo(Astronomical a) => a.Position - Position;
    public float2 EgoToScreen(double3 ego, bool clip)
    {
        var z = double3.Dot(ego, Forward);
        if (z <= 1e-6) return new float2(float.NaN, float.NaN);
        var up = double3.Cross(Right, Forward);
        return new float2((float)(Viewport.Size.X / 2 + FocalPx * double3.Dot(ego, Right) / z),
            (float)(Viewport.Size.Y / 2 - FocalPx * double3.Dot(ego, up) / z));
    }
}

public sealed class Viewport
{
    public float2 Position, Size = new(1920, 1080);
    public CameraMode Mode;
    public Camera? Camera;
    public Camera? GetCamera() => Camera;
}

public interface IViewport { ImTextureRef ImGuiTexture { get; } }
public sealed class PortraitViewport(int i) : IViewport { public ImTextureRef ImGuiTexture => new((ulong)i + 1); }

public sealed class OrbitView { public double Azimuth, Elevation, DistancePower; }
public sealed class OrbitController { public OrbitView? View; }
public enum VehicleEngine { STAGE_ON, STAGE_OFF, TurnOn, TurnOff }

public sealed class Program
{
    public static Program Instance = new();
    public bool IsScreenshotCaptureActive;
    public static Vehicle? ControlledVehicle;
    public static object? Editor;
    public static Viewport? MainViewport;
    public static GaugeCanvas? BurnCanvas, EngineControlCanvas, SequenceCanvas;
    public static bool DisplayGameTime, EngineControlGaugeOpen;
    public static OrbitController? GetOrbitController() => null;
    public static object GetCrewPortraitViewport(int i) => new PortraitViewport(i);
}

public static class GameSettings
{
    public static bool CrewPortraits;
    public static bool ShowCrewPortraitCameras() => CrewPortraits;
}

public sealed class Rules { public bool LifeSupport, Radiation; }

public sealed class StarSystem { public Bodies All = new(); }

public sealed class Bodies : List<Astronomical>
{
    public Span<Astronomical> AsSpan() => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(this);
}

public static class Universe
{
    public static StarSystem? CurrentSystem;
    public static KittenRoster KittenRoster = new();
    public static Rules Rules = new();
    public static double Time, SimulationSpeed = 1;
    public static bool IsAutoWarpActive;
    public static UniverseTime AutoWarpTime;
    public static UniverseTime GetElapsedTime() => new(Time);
    public static double GetElapsedSeconds() => Time;
    public static double GetSimulationSpeed() => SimulationSpeed;
    public static void AutoWarpStop(bool now) => IsAutoWarpActive = false;
    public static Astronomical? Followed;
    public static void FollowInHoveredViewport(Astronomical a) => Followed = a;
}

public sealed class Atmosphere { public double Height; }

public interface IParentBody
{
    double MeanRadius { get; }
    Atmosphere? GetPhysicalAtmosphere();
    doubleQuat GetCci2Cce();
}

/// <summary>Anything with a place in the system: a body or a craft.</summary>
public class Astronomical : IParentBody
{
    public string Id = "";
    public Astronomical? Parent;
    public double MeanRadius { get; set; } = 1;
    public double Mass;
    /// <summary>Position relative to the system, metres.</summary>
    public double3 Position;
    public Atmosphere? Atmosphere;
    public doubleQuat Cci2Cce = doubleQuat.Identity;
    public Atmosphere? GetPhysicalAtmosphere() => Atmosphere;
    public doubleQuat GetCci2Cce() => Cci2Cce;
}
