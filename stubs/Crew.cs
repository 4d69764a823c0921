// Stand-in for the game's crew, radiation, life support, alerts and input buffers (namespace KSA): plain state
// the host sets, and buffers that keep what the mod added.
using System;
using System.Collections.Generic;
using System.Globalization;
using Brutal.Numerics;

namespace KSA;

public readonly record struct Sieverts(double Sv) : IComparable<Sieverts>
{
    public double Value() => Sv;
    public int CompareTo(Sieverts o) => Sv.CompareTo(o.Sv);
    public static bool operator <(Sieverts a, Sieverts b) => a.Sv < b.Sv;
    public static bool operator >(Sieverts a, Sieverts b) => a.Sv > b.Sv;
}

public readonly record struct SievertsPerSecond(double Rate)
{
    public static SievertsPerSecond operator -(SievertsPerSecond a, SievertsPerSecond b) => new(a.Rate - b.Rate);
    public static double operator /(SievertsPerSecond a, SievertsPerSecond b) => a.Rate / b.Rate;
}

public static class Radiation
{
    public static readonly Sieverts RADIATION_SICKNESS_DOSE = new(1), LETHAL_ACUTE_DOSE = new(5);
    /// <summary>Seconds until an acute dose that decays with a half-life, fed at a rate, reaches a threshold.</summary>
    public static double ComputeTimeToAcuteDose(Sieverts now, SievertsPerSecond rate, double halfLife, Sieverts at)
    {
        var k = Math.Log(2) / halfLife;
        var top = rate.Rate / k;
        if (at.Sv <= now.Sv) return 0;
        if (top <= at.Sv) return double.PositiveInfinity;
        return Math.Log((top - now.Sv) / (top - at.Sv)) / k;
    }
}

public static class RadiationDoseReference
{
    public static ReadOnlySpan<char> ToNearest(Sieverts d, Span<char> buf)
    {
        var s = d.Sv < 1 ? (d.Sv * 1000).ToString("F0", CultureInfo.InvariantCulture) + " mSv" : d.Sv.ToString("F2", CultureInfo.InvariantCulture) + " Sv";
        s.AsSpan().CopyTo(buf);
        return buf[..s.Length];
    }
}

public enum ConditionLineStatus { Capable, Incapable, Unknown }
public enum ConditionRung { Fine, Stressed, Danger }
public readonly record struct ConditionLine(ConditionLineStatus Status, ConditionRung Rung);

public sealed class KittenCondition
{
    public bool Incapacitated;
    public bool IsIncapacitated(UniverseTime now) => Incapacitated;
}

public static class KittenConditionUi
{
    public static ConditionLine Format(KittenRosterEntryData k, UniverseTime now, ref SpanBuilder b)
    {
        var bad = k.Condition.Incapacitated;
        b.Append((bad ? "Incapacitated" : "Fine").AsSpan());
        return new(bad ? ConditionLineStatus.Incapable : ConditionLineStatus.Capable, bad ? ConditionRung.Danger : ConditionRung.Fine);
    }
}

public sealed class KittenRosterEntryData
{
    public string Name = "";
    public ulong NameHash;
    public bool Kia, Retired, AssignedToVehicle;
    public string? Mission;
    public KittenCondition Condition = new();
    public SievertsPerSecond DoseRate;
    public Sieverts AcuteDose, LifetimeDose, NextAcuteDoseThreshold = Radiation.RADIATION_SICKNESS_DOSE;
    public double AcuteDoseHalfLife = 86400;
    public Sieverts GetAcuteDose(UniverseTime now) => AcuteDose;
    public SievertsPerSecond GetAcuteDoseHealingRate(UniverseTime now) => new(AcuteDose.Sv * Math.Log(2) / AcuteDoseHalfLife);
    public void StartMission(string vehicle) { Mission = vehicle; AssignedToVehicle = true; }
}

public sealed class KittenRoster
{
    public List<KittenRosterEntryData> Kittens = [];
    public KittenRosterEntryData? Find(string name) => Kittens.Find(k => k.Name == name);
    public KittenRosterEntryData? Find(ulong hash) => Kittens.Find(k => k.NameHash == hash);
}

public enum LifeSupportLevel { Full, Nominal, Caution, Hardship, Out }
public enum OutsideAir { None, Breathable }

public struct LifeSupportForecast
{
    public int Kittens;
    public LifeSupportLevel Level;
    public string LimitName;
    public OutsideAir Outside;
    public UniverseTime LevelRemaining, AirRemaining, WaterRemaining, FoodRemaining, ScrubberRemaining;
    public static double ToSeconds(UniverseTime t) => t.S;
    public static void AppendSpan(ref SpanBuilder b, UniverseTime t) =>
        b.Append((t.S / 3600).ToString("F1", CultureInfo.InvariantCulture).AsSpan().ToString().AsSpan());
    public readonly LifeSupportLevel GetSupplyLevel(UniverseTime left) =>
        left.S > 86400 ? LifeSupportLevel.Full : left.S > 3600 ? LifeSupportLevel.Hardship : LifeSupportLevel.Out;
}

public sealed class DoseTerm { public string Name = ""; public double Rate; }
public sealed class OrbitDoseAverageCache { }

public enum CrewStage { Clear, Warn, Incapacitate, AutoThrow }
public enum CrewHazard { Air, Water, Food, Radiation }

public struct CrewEvent
{
    public KittenRosterEntryData Kitten;
    public CrewStage Stage;
    public CrewHazard Hazard;
    public UniverseTime Remaining;
    public Vehicle? Vessel;
}

public static class CrewCountdown
{
    public static readonly Comparison<CrewEvent> Comparison = (a, b) => a.Remaining.S.CompareTo(b.Remaining.S);
    public static string GetVerb(CrewStage s) => s == CrewStage.Clear ? " is fine for " : " is in trouble in ";
    public static string GetTitle(CrewHazard h) => h.ToString();
}

public static class CrewClock
{
    public static bool IsShown = true, HasHazards;
    public static Vehicle? ReturnVessel;
    public static CrewEvent? Activated;
    public static Vehicle? FindReturnVessel() => ReturnVessel;
    public static void Activate(ref CrewEvent e) => Activated = e;
    /// <summary>The game's own crew clock; it marks itself drawn.</summary>
    public static void Draw() => Drawn++;
    public static int Drawn;
}

public static class ConsoleStyle
{
    public const uint PendingU32 = 0xFF57C8FF, TextPrimaryU32 = 0xFFFFFFFF, TextLabelU32 = 0xFFD6CDC8;
}

/// <summary>The game's centred alert lines; its own drawing just counts the lines it drew.</summary>
public static class Alert
{
    public static readonly List<string> Drawn = [];
    public static void DrawCenteredAlertText(float cursorY, ReadOnlySpan<char> text, uint colorRgb, float fadeAlpha,
        out float2 screenPosition, out float2 textSize)
    {
        Drawn.Add(text.ToString());
        screenPosition = new(0, cursorY);
        textSize = new(text.Length * 7, 13);
    }
}

/// <summary>The game's raised alerts; a host draws each through Alert.DrawCenteredAlertText until it expires.</summary>
public static class TimedAlert
{
    public static readonly List<(string Text, double Until)> Active = [];
    public static void CreateWarning(string text, double seconds) => Active.Add((text, Universe.Time + seconds));
}

public static class InputEvents
{
    public struct FlightComputerInputData { public Vehicle Vehicle; public bool Toggle; public Enum EnumValue; public object? Sound; }
    public struct TeleportInputData { public Vehicle Vehicle; public Orbit Orbit; }
    public struct ChangeTargetData { public Vehicle Vehicle; public Astronomical Target; }
    public struct BurnUpdateData { public FlightComputer FlightComputer; public Burn Burn; public bool AddBurn; }
    public struct AutoWarpData { public bool StopWarp; public UniverseTime WarpToTime; }
    public struct VehicleInputData { public Vehicle Vehicle; public InputAction Action; public Brutal.GlfwApi.GlfwKeyAction KeyAction; }
    public static readonly List<FlightComputerInputData> FlightComputerInputBuffer = [];
    public static readonly List<TeleportInputData> TeleportInputBuffer = [];
    public static readonly List<ChangeTargetData> ChangeTargetBuffer = [];
    public static readonly List<BurnUpdateData> BurnUpdateBuffer = [];
    public static readonly List<AutoWarpData> AutoWarpBuffer = [];
    public static readonly List<VehicleInputData> VehicleInputBuffer = [];
}
