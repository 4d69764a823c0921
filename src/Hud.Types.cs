/*
 * Declares the small value types the Hud partial class works with. The readonly record structs
 * hold immutable snapshots that are replaced whole, while Tank and Stage are classes whose fields
 * are updated in place.
 */
using System;
using System.Collections.Generic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

internal sealed partial class Hud
{
    private readonly record struct MenuItem(string Id, string Short, string Name, bool On, bool Off, Action Act);

    private readonly record struct Event(string Name, string Value, Rgb Col, UniverseTime At)
    {
        /// <summary>
        /// Redeclaring each positional parameter as an init property, seeded from that parameter,
        /// keeps the record usable with with-expressions.
        /// </summary>
        public string Name { get; init; } = Name;
        public string Value { get; init; } = Value;
        public Rgb Col { get; init; } = Col;
        public UniverseTime At { get; init; } = At;
    }

    private sealed class Tank
    {
        public string Name = "";
        public Rgb Col;
        public string Amount = "";
        public float Frac;
        public float  Mass;
        public bool Seen;
        /// <summary>
        /// Starts at -1e9 rather than 0, so the time elapsed since it is very large from the first
        /// update.
        /// </summary>
        public double ChangedAt = -1e9;
    }

    private sealed class Stage
    {
        public int Number;
        public int Index;
        public bool Activated;

        /// <summary>
        /// Only the list reference is readonly; entries may be added, cleared or null.
        /// </summary>
        public readonly List<ImTextureRef?> Icons = [];
    }

    /// <summary>
    /// Record equality compares these array references, not their contents.
    /// </summary>
    private sealed record Glyph(float[] V, int[] E, int[][] F);

    private readonly record struct Mark(string Kind, double3 Dir, Rgb Col, string Name, Enum Opt, string L1, string L2)
    {
        public string Kind { get; init; } = Kind;
        public double3 Dir { get; init; } = Dir;
        public Rgb Col { get; init; } = Col;
        public string Name { get; init; } = Name;
        public Enum Opt { get; init; } = Opt;
        public string L1 { get; init; } = L1;
        public string L2 { get; init; } = L2;
    }

    private readonly record struct PortFrame(double3 Position, double3 Out, double3 Y, double3 Z, bool IsPort)
    {
        public double3 Position { get; init; } = Position;
        public double3 Out { get; init; } = Out;
        public double3 Y { get; init; } = Y;
        public double3 Z { get; init; } = Z;
        public bool IsPort { get; init; } = IsPort;
    }

    internal readonly partial record struct Hit;
}
