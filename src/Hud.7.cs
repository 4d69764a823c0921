/*
 * The nav sphere: the belts round the craft, the ball with its grid, markers and nose, and the
 * rim readouts on its left (engine), right (tanks) and top (frame, heading, pitch, altitude and
 * speed), plus Gather, which refreshes the slow lists (tanks, stages, events, dose) four times a
 * second. The small structs here carry what the helpers in Hud.5.cs take by ref.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Brutal.Numerics;
using KSA;

namespace SpatialHud;

internal sealed partial class Hud
{
    /// <summary>What the orbit helpers project through: a dial on screen and the conic on it.</summary>
    struct BallView
    {
        public double mu;
        public Vector2 c2, cb;
        public double3 centre, right, up;
        public float k, dial, dot, s;
        public bool haveSun, names, closed;
        public double3 sun;
        public double radius, air;
        public double3 peri, side;
        public double semiLatus, ecc;
    }

    /// <summary>The on-screen direction (nx, ny) an arc is laid along, and its radius in pixels.</summary>
    struct ArcBasis
    {
        public double nx, ny;
        public float rr;
    }

    /// <summary>How far across the arc's direction a point sits, in ball radii.</summary>
    struct ArcOffset
    {
        public double b;
    }

    /// <summary>A tape: where it starts, how long it is, and whether its ticks carry names.</summary>
    struct Scale
    {
        public float bx, len;
        public bool named;
    }

    /// <summary>The value at a linear tape's end.</summary>
    struct ScaleTop
    {
        public double top;
    }

    /// <summary>A column of value rows with their names right-aligned at xr.</summary>
    struct InfoColumn
    {
        public Vector2 at;
        public float x0, xr, s;
        public bool names;
    }

    /// <summary>A column of rows beside the ball, seen in the frame of the craft's own port.</summary>
    struct SideColumn
    {
        public PortFrame mine;
        public Vector2 at;
        public float x0, xr, s;
        public bool names;
    }

    void Gather() => throw new NotImplementedException();
    int CrewAlert() => throw new NotImplementedException();
    void Belts() => throw new NotImplementedException();
    void Navball() => throw new NotImplementedException();
    void RimLeft() => throw new NotImplementedException();
    void RimRight() => throw new NotImplementedException();
    void RimTop() => throw new NotImplementedException();
}
