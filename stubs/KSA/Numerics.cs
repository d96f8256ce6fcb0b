// Stand-in for the game: the Brutal.Numerics vector types that the mod and the host use.
namespace Brutal.Numerics;

public struct double3(double x, double y, double z)
{
    public double X = x, Y = y, Z = z;

    public readonly double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

    public static double3 operator *(double3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);
}

public struct float2(float x, float y)
{
    public float X = x, Y = y;

    public static float2 operator +(float2 a, float2 b) => new(a.X + b.X, a.Y + b.Y);
}

/// <summary>A 4×4 transform. The stand-in transforms nothing, so it carries no values.</summary>
public struct double4x4;
