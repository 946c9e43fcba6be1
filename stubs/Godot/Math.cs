// Plain stand-in for the Godot engine: the value types and math helpers that src/ uses.
using System;

namespace Godot
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new(0, 0, 0);
        public static Vector3 One => new(1, 1, 1);
        public static Vector3 Up => new(0, 1, 0);
        public static Vector3 Right => new(1, 0, 0);
        public static Vector3 Forward => new(0, 0, -1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float f) => new(v.X * f, v.Y * f, v.Z * f);
        public static Vector3 operator *(float f, Vector3 v) => v * f;
        public static Vector3 operator /(Vector3 v, float f) => new(v.X / f, v.Y / f, v.Z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"({X:0.##}, {Y:0.##}, {Z:0.##})");

        public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
        public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public float Length() => MathF.Sqrt(Dot(this));
        public Vector3 Normalized() => Length() == 0 ? Zero : this / Length();
        public float DistanceTo(Vector3 to) => (to - this).Length();
        public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
    }

    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => new(0, 0);

        public float DistanceTo(Vector2 to) => MathF.Sqrt((to.X - X) * (to.X - X) + (to.Y - Y) * (to.Y - Y));
    }

    public struct Rect2
    {
        public Vector2 Position, Size;

        public Rect2(Vector2 position, Vector2 size)
        {
            Position = position;
            Size = size;
        }
    }

    public struct Color
    {
        public float R, G, B, A;

        public Color(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public override string ToString() => FormattableString.Invariant($"({R:0.##}, {G:0.##}, {B:0.##}, {A:0.##})");
    }

    /// <summary>A 3x3 matrix held as its three columns X, Y and Z.</summary>
    public struct Basis
    {
        public Vector3 X, Y, Z;

        public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
        {
            X = column0;
            Y = column1;
            Z = column2;
        }

        public static Basis Identity => new(Vector3.Right, Vector3.Up, new Vector3(0, 0, 1));

        /// <summary>Euler angles in YXZ order: the rotation about Z applies first, then X, then Y.</summary>
        public static Basis FromEuler(Vector3 euler)
        {
            Basis x = new(Vector3.Right, new Vector3(0, MathF.Cos(euler.X), MathF.Sin(euler.X)), new Vector3(0, -MathF.Sin(euler.X), MathF.Cos(euler.X)));
            Basis y = new(new Vector3(MathF.Cos(euler.Y), 0, -MathF.Sin(euler.Y)), Vector3.Up, new Vector3(MathF.Sin(euler.Y), 0, MathF.Cos(euler.Y)));
            Basis z = new(new Vector3(MathF.Cos(euler.Z), MathF.Sin(euler.Z), 0), new Vector3(-MathF.Sin(euler.Z), MathF.Cos(euler.Z), 0), new Vector3(0, 0, 1));
            return y * x * z;
        }

        /// <summary>The YXZ Euler angles of a rotation without scale.</summary>
        public Vector3 GetEuler() => new(MathF.Asin(Math.Clamp(-Z.Y, -1f, 1f)), MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y));

        /// <summary>
        /// A singular basis gives a zero determinant, and the divisions below then yield infinite
        /// or NaN entries with no check; Godot's Basis.Inverse rejects a zero determinant instead
        /// of returning such a matrix.
        /// </summary>
        public Basis Inverse()
        {
            Vector3 r0 = Y.Cross(Z), r1 = Z.Cross(X), r2 = X.Cross(Y);
            float det = X.Dot(r0);
            return new Basis(new Vector3(r0.X, r1.X, r2.X) / det, new Vector3(r0.Y, r1.Y, r2.Y) / det, new Vector3(r0.Z, r1.Z, r2.Z) / det);
        }

        public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
        public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
    }

    public struct Transform3D
    {
        public Basis Basis;
        public Vector3 Origin;

        public Transform3D(Basis basis, Vector3 origin)
        {
            Basis = basis;
            Origin = origin;
        }

        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
        public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    }

    public static class Mathf
    {
        public const float Pi = MathF.PI;

        public static float Exp(float s) => MathF.Exp(s);
        public static float Tan(float s) => MathF.Tan(s);
        public static float Abs(float s) => MathF.Abs(s);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float DegToRad(float deg) => deg * Pi / 180f;
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);
    }

    public static class StringExtensions
    {
        /// <summary>Keeps the digits up to the first '.', with a '-' before them; 0 when there are none.</summary>
        public static int ToInt(this string s)
        {
            string digits = "";
            bool negative = false;
            foreach (char c in s)
            {
                if (c == '.')
                    break;
                if (char.IsAsciiDigit(c))
                    digits += c;
                else if (c == '-' && digits.Length == 0)
                    negative = true;
            }
            if (digits.Length == 0)
                return 0;
            return (negative ? -1 : 1) * (int.TryParse(digits, out int value) ? value : int.MaxValue);
        }
    }
}
