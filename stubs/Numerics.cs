// Stand-in for the engine's numeric types (Brutal.Numerics): plain vectors and quaternions with real maths.
using System;

namespace Brutal.Numerics;

public struct float2(float x, float y)
{
    public float X = x, Y = y;
}

public struct float4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
}

public struct double3(double x, double y, double z)
{
    public double X = x, Y = y, Z = z;
    public static double3 Zero => default;
    public static double3 UnitX => new(1, 0, 0);
    public static double3 UnitY => new(0, 1, 0);
    public static double3 UnitZ => new(0, 0, 1);
    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static double3 operator -(double3 a) => new(-a.X, -a.Y, -a.Z);
    public static double3 operator *(double3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static double3 operator *(double k, double3 a) => a * k;
    public static double3 operator /(double3 a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double3 Cross(double3 a, double3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public readonly double LengthSquared() => Dot(this, this);
    public readonly double Length() => Math.Sqrt(LengthSquared());
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>A rotation as a unit quaternion.</summary>
public struct doubleQuat(double x, double y, double z, double w)
{
    public double X = x, Y = y, Z = z, W = w;
    public static doubleQuat Identity => new(0, 0, 0, 1);
    public static doubleQuat CreateFromAxisAngle(double3 axis, double angle)
    {
        var a = Double3Ex.Normalized(axis) * Math.Sin(angle / 2);
        return new(a.X, a.Y, a.Z, Math.Cos(angle / 2));
    }
    /// <summary>The rotation a followed by b.</summary>
    public static doubleQuat Concatenate(doubleQuat a, doubleQuat b) => new(
        b.W * a.X + b.X * a.W + b.Y * a.Z - b.Z * a.Y,
        b.W * a.Y - b.X * a.Z + b.Y * a.W + b.Z * a.X,
        b.W * a.Z + b.X * a.Y - b.Y * a.X + b.Z * a.W,
        b.W * a.W - b.X * a.X - b.Y * a.Y - b.Z * a.Z);
}

/// <summary>An affine map: rotation, then translation.</summary>
public struct double4x4(doubleQuat rot, double3 move)
{
    public doubleQuat Rot = rot;
    public double3 Move = move;
}

public static class Double3Ex
{
    public static double3 Normalized(this double3 v) { var l = v.Length(); return l > 0 ? v / l : v; }
    public static double3 Transform(double3 v, doubleQuat q)
    {
        var u = new double3(q.X, q.Y, q.Z);
        var t = double3.Cross(u, v) * 2;
        return v + t * q.W + double3.Cross(u, t);
    }
    public static double3 Transform(double3 v, double4x4 m) => Transform(v, m.Rot) + m.Move;
}
