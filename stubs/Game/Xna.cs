// A plain stand-in for the XNA types the mod uses, so the mod compiles and runs outside the game.
// It is not the real framework: only the members the mod calls exist, and drawing does nothing.
using System;

namespace Microsoft.Xna.Framework
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 One => new(1, 1);

        public static Vector2 operator *(Vector2 value, float scale) => new(value.X * scale, value.Y * scale);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object? obj) => obj is Vector2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"{{X:{X} Y:{Y}}}";
    }

    public struct Color
    {
        public byte R, G, B, A;

        public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }

        public static Color White => new(255, 255, 255);
        public static Color Black => new(0, 0, 0);
        public static Color Red => new(255, 0, 0);
    }

    /// <summary>Carries no numbers; it only exists so a transform can be passed along.</summary>
    public struct Matrix
    {
        public static Matrix Identity => default;
    }
}

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>Only the keys the mod names.</summary>
    public enum Keys
    {
        None,
        LeftControl,
        F,
        O,
        P,
    }

    /// <summary>The mod names no controller button; these few let a host build a controller chord.</summary>
    public enum Buttons
    {
        None,
        A,
        B,
        Back,
        Start,
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SpriteSortMode { Deferred }

    public sealed class BlendState { public static readonly BlendState AlphaBlend = new(); }
    public sealed class SamplerState { public static readonly SamplerState LinearClamp = new(); }
    public sealed class DepthStencilState { public static readonly DepthStencilState None = new(); }
    public sealed class RasterizerState { public static readonly RasterizerState CullNone = new(); }
    public class Effect { }

    /// <summary>Begin and End do nothing.</summary>
    public class SpriteBatch
    {
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
            DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect? effect, Matrix transformMatrix) { }

        public void End() { }
    }
}
