// Stand-in for the game's craft, orbits and crew (namespace KSA): state the host sets, and the two-body
// maths the mod asks of an orbit.
using System;
using System.Collections.Generic;
using System.Text;
using Brutal.Numerics;

namespace KSA;

public struct StateVectors { public double3 PositionCci, VelocityCci; }

/// <summary>A two-body orbit round a parent, held as its state at one time.</summary>
public sealed class Orbit
{
    public Astronomical Parent = null!;
    public StateVectors StateVectors;
    public uint OrbitLineColor;
    public static Orbit CreateFromStateCci(Astronomical parent, UniverseTime at, double3 pos, double3 vel, uint colour) =>
        new() { Parent = parent, StateVectors = new() { PositionCci = pos, VelocityCci = vel }, OrbitLineColor = colour };
    double Mu => 6.6743e-11 * Parent.Mass;
    (double a, double e, double3 peri, double3 side) Shape()
    {
        var (r, v) = (StateVectors.PositionCci, StateVectors.VelocityCci);
        var h = double3.Cross(r, v);
        var ev = double3.Cross(v, h) / Mu - r / r.Length();
        var e = ev.Length();
        var peri = e > 1e-9 ? ev / e : r / r.Length();
        return (1 / (2 / r.Length() - v.LengthSquared() / Mu), e, peri, Double3Ex.Normalized(double3.Cross(h, peri)));
    }
    public double PeriapsisAltitude { get { var (a, e, _, _) = Shape(); return a * (1 - e) - Parent.MeanRadius; } }
    double NowAnomaly()
    {
        var (_, _, peri, side) = Shape();
        var r = StateVectors.PositionCci;
        return Math.Atan2(double3.Dot(r, side), double3.Dot(r, peri));
    }
    /// <summary>Time since periapsis at a time, reckoned from the held state at the universe's present.</summary>
    public double GetTimeSincePeriapsisThisOrbit(UniverseTime at)
    {
        var (a, e, _, _) = Shape();
        var n = Math.Sqrt(Mu / (a * a * a));
        var nu = NowAnomaly();
        var E = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
        var t = (E - e * Math.Sin(E)) / n + (at.S - Universe.Time);
        var period = 2 * Math.PI / n;
        return ((t % period) + period) % period;
    }
    public double GetTrueAnomaly(double sincePeri)
    {
        var (a, e, _, _) = Shape();
        var M = sincePeri * Math.Sqrt(Mu / (a * a * a));
        var E = M;
        for (var i = 0; i < 30; i++) E -= (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
        return 2 * Math.Atan2(Math.Sqrt(1 + e) * Math.Sin(E / 2), Math.Sqrt(1 - e) * Math.Cos(E / 2));
    }
    public double3 GetPositionCce(double nu)
    {
        var (a, e, peri, side) = Shape();
        var r = a * (1 - e * e) / (1 + e * Math.Cos(nu));
        return (peri * Math.Cos(nu) + side * Math.Sin(nu)) * r;
    }
}

public readonly record struct OrbitPointCce(double3 Position, double SincePeriapsis, UniverseTime Ahead, double TrueAnomaly, bool Escape);
public sealed class FlightPlan { public List<Orbit> Patches = []; }
public sealed class BurnPlan { public int BurnCount; }

public sealed class Burn
{
    public UniverseTime Time;
    public double3 DeltaV;
    public static Burn Create(OrbitPointCce node, double at, double3 dv, Orbit patch, Vehicle v) => new() { Time = new(at), DeltaV = dv };
}

public sealed class FlightComputer
{
    public FlightComputerAttitudeMode AttitudeMode;
    public FlightComputerAttitudeTrackTarget AttitudeTrackTarget;
    public FlightComputerRCSMode RCSMode;
    public FlightComputerBurnMode BurnMode;
    public Burn? Burn;
    public double TotalAcceleration, MaxGLoad = 8;
}

public sealed class NavBallData
{
    public VehicleReferenceFrame Frame = VehicleReferenceFrame.Orbit;
    public double Altitude;
    public double DeltaV;
    public doubleQuat Navball2Helm = doubleQuat.Identity;
}

public sealed class VehicleProps { public Situation Situation = Situation.Orbiting; }
public sealed class StructuralLoad { public double MaxGLoad, PeakGLoad; }
public sealed class StagePerformances { public double TotalDeltaV; public StagePerformance[] PerformanceSequences = []; }

public enum EditorTag { Radial, Inline }
public sealed class PartTemplate
{
    public HashSet<EditorTag> Tags = [];
    public bool HasEditorTag(EditorTag t) => Tags.Contains(t);
}

public sealed class Part
{
    public (double3 Min, double3 Max) BoundingBoxVehicleAsmb;
    public PartTemplate Template = new();
}

public enum PerformanceEnvironment { Atmospheric, Vacuum }
public sealed class Sequence
{
    public int Number;
    public PerformanceEnvironment Environment;
    public bool Activated;
    public List<(ISequenced Module, Part Part)> Slots = [];
}
public sealed class SequenceList { public Sequence[] Sequences = []; }
public struct StagePerformance { public double Isp, Twr, DeltaV; }

/// <summary>Something a stage fires: an engine or a decoupler.</summary>
public interface ISequenced { }
public class SolidRocket { }
public sealed class CrewPortraitPanel { static int _scrollOffset; }
public sealed class EngineController : ISequenced { public List<object> Rockets = []; }
public sealed class Decoupler : ISequenced { }

public sealed class TextureReference(ulong id) { public Brutal.ImGuiApi.ImTextureRef ImguiTextureRef => new(id); }
public static class StagingIcons
{
    public static readonly TextureReference SolidEngine = new(11), LiquidEngine = new(12), DecoupleV = new(13), DecoupleH = new(14);
}

public static class ResourceGroupsPanel
{
    public static bool IsOpen;
    public static void Toggle() => IsOpen = !IsOpen;
}

public sealed class PartTree
{
    public Part[] Parts = [];
    public StagePerformances PerformanceSequences = new();
    public SequenceList SequenceList = new();
    public List<IVASeat> Seats = [];
    public List<Resource> Resources = [];
}

/// <summary>One resource the craft carries, summed over its tanks.</summary>
public sealed class Resource { public string Name = ""; public double Mass, Capacity; }

public sealed class IVASeat
{
    public string Name = "";
    public int Zone;
    public ulong AssignedKittenHash;
}

public enum EvaCheck { Passed, SuitOutOfSupplies, Incapacitated }
public enum CrewSeatResult { PilotSeated, Seated, NoSeat }

/// <summary>A craft: what the HUD reads of it, and the crew calls it makes.</summary>
public class Vehicle : Astronomical
{
    public bool IsDisposed;
    public Orbit Orbit = new();
    public NavBallData NavBallData = new();
    public VehicleProps Props = new();
    public PartTree Parts = new();
    public FlightComputer FlightComputer = new();
    public FlightPlan FlightPlan = new();
    public BurnPlan BurnPlan = new();
    public StructuralLoad StructuralLoad = new();
    public Astronomical? Target;
    public CrewEvent? NextCrewEvent;
    public LifeSupportForecast LifeSupportForecast;
    public UniverseTime LaunchGameTime;
    public doubleQuat Helm2Cce = doubleQuat.Identity;
    public List<IVASeat> Crew => Parts.Seats;
    public HashSet<Enum> Disabled = [];
    public doubleQuat GetHelm2Cce() => Helm2Cce;
    public double4x4 GetMatrixAsmb2Ego(double3 cEgo) => new(Helm2Cce, cEgo);
    public void SetNavBallFrame(VehicleReferenceFrame f) => NavBallData.Frame = f;
    /// <summary>Whether the flight computer holds this mode, frame or target now.</summary>
    public bool IsSet(Enum value) => value switch
    {
        VehicleReferenceFrame f => NavBallData.Frame == f,
        FlightComputerAttitudeTrackTarget t => FlightComputer.AttitudeTrackTarget == t,
        FlightComputerAttitudeMode m => FlightComputer.AttitudeMode == m,
        FlightComputerBurnMode b => FlightComputer.BurnMode == b,
        FlightComputerRCSMode r => FlightComputer.RCSMode == r,
        _ => false,
    };
    public bool IsFlightComputerDisabled(Enum value) => Disabled.Contains(value);
    public double GetBarometricAltitude() => NavBallData.Altitude;
    public void MarkLaunched() => LaunchGameTime = Universe.GetElapsedTime();
    public EvaCheck CheckEva(KittenRosterEntryData k, IVASeat seat) => k.Condition.Incapacitated ? EvaCheck.Incapacitated : EvaCheck.Passed;
    public CrewSeatResult AddCrewToFirstAvailableSeat(ulong kitten)
    {
        foreach (var s in Parts.Seats)
            if (s.AssignedKittenHash == 0) { s.AssignedKittenHash = kitten; return s == Parts.Seats[0] ? CrewSeatResult.PilotSeated : CrewSeatResult.Seated; }
        return CrewSeatResult.NoSeat;
    }
    public static List<IVASeat> FindEmptySeatsInZone(PartTree tree, IVASeat seat) =>
        tree.Seats.FindAll(s => s != seat && s.Zone == seat.Zone && s.AssignedKittenHash == 0);
    public static void MoveCrew(PartTree tree, ulong kitten, IVASeat to)
    {
        foreach (var s in tree.Seats) if (s.AssignedKittenHash == kitten) s.AssignedKittenHash = 0;
        to.AssignedKittenHash = kitten;
    }
}

/// <summary>A kitten outside, in its suit; flown as a craft of its own.</summary>
public sealed class KittenEva : Vehicle { }

public static class EVADoor
{
    public static readonly List<(Vehicle, IVASeat)> Performed = [];
    public static void PerformEvaForSeat(Vehicle v, IVASeat seat) => Performed.Add((v, seat));
}

public static class SeatPicker
{
    public static void AppendSeatName(PartTree tree, IVASeat seat, ref SpanBuilder b) => b.Append(seat.Name.AsSpan());
}

/// <summary>Writes characters into a caller's buffer.</summary>
public ref struct SpanBuilder(Span<char> buffer)
{
    readonly Span<char> _buf = buffer;
    int _n;
    public readonly ReadOnlySpan<char> Written => _buf[.._n];
    public void Append(ReadOnlySpan<char> s) { s.CopyTo(_buf[_n..]); _n += s.Length; }
}
