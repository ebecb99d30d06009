// Stand-in for the Godot engine (GodotSharp 4.4 API): the values, helpers, input and clock that src/ calls.
// Nothing is rendered; the clock and the held keys belong to the scene tree being run (see Start.cs).
using System;
using System.IO;
using System.Linq;

namespace Godot;

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public Vector2 Normalized()
    {
        float length = MathF.Sqrt(X * X + Y * Y);
        return length == 0 ? Zero : new(X / length, Y / length);
    }
}

public struct Rect2
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public static class Mathf
{
    public const float Tau = MathF.PI * 2;
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Abs(float s) => Math.Abs(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
}

/// <summary>
/// No Equals or == override here, so two StringName values with the same text compare unequal,
/// unlike Godot's StringName, which compares by name.
/// </summary>
public sealed class StringName
{
    private readonly string name;
    public StringName(string name) { this.name = name; }
    public static implicit operator StringName(string name) => new(name);
    public override string ToString() => name;
}

/// <summary>An RPC argument: the types that src/ sends, written to and read from the wire.</summary>
public readonly struct Variant
{
    internal readonly object Obj;
    private Variant(object obj) { Obj = obj; }
    public static implicit operator Variant(string v) => new(v);
    public static implicit operator Variant(string[] v) => new(v);
    public static implicit operator Variant(long[] v) => new(v);
    public static implicit operator Variant(ulong v) => new(v);
    public static implicit operator Variant(byte v) => new(v);
    public static implicit operator Variant(byte[] v) => new(v);

    internal void Write(BinaryWriter w)
    {
        switch (Obj)
        {
            case string s: w.Write((byte)1); w.Write(s); break;
            case string[] a: w.Write((byte)2); w.Write(a.Length); foreach (var s in a) w.Write(s); break;
            case long[] a: w.Write((byte)3); w.Write(a.Length); foreach (var l in a) w.Write(l); break;
            case ulong u: w.Write((byte)4); w.Write(u); break;
            case byte b: w.Write((byte)5); w.Write(b); break;
            case byte[] d: w.Write((byte)6); w.Write(d.Length); w.Write(d); break;
        }
    }

    internal static object Read(BinaryReader r) => r.ReadByte() switch
    {
        1 => r.ReadString(),
        2 => Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray(),
        3 => Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt64()).ToArray(),
        4 => r.ReadUInt64(),
        5 => r.ReadByte(),
        _ => r.ReadBytes(r.ReadInt32()),
    };
}

/// <summary>
/// Numbered from zero here, so integer casts differ from Godot's Error values, where Ok and Failed
/// match but the later members do not.
/// </summary>
public enum Error { Ok, Failed, CantCreate, CantResolve }

/// <summary>
/// Numbered from zero in this order, unlike Godot's Key values, so casts to int or from engine key
/// codes differ.
/// </summary>
public enum Key { A, D, S, W, Up, Down, Left, Right, Space, Shift, Escape }

public enum HorizontalAlignment { Left, Center, Right, Fill }

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static uint Randi() => (uint)Random.Shared.NextInt64(0, 1L << 32);
}

public static class OS
{
    /// <summary>
    /// Returns the tree's whole argument array, where Godot returns only the arguments after a "--"
    /// or "++" separator.
    /// </summary>
    public static string[] GetCmdlineUserArgs() => SceneTree.Current.UserArgs;
}

public static class Time
{
    // The running tree's clock: its frames at 60 a second.
    public static ulong GetTicksMsec() => (ulong)(SceneTree.Current.Frames * 1000 / 60);
}

public static class Input
{
    public static bool IsKeyPressed(Key key) => SceneTree.Current.HeldKeys.Contains(key);
    public static bool IsPhysicalKeyPressed(Key key) => IsKeyPressed(key);
}

public class InputEvent : GodotObject { }

public class InputEventKey : InputEvent
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
}

public class Font : GodotObject { }

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}

public class GodotObject { }
