// Stand-in for the engine's math helpers, easing curves, a quadratic curve and particle types.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Calc {
    public static Random Random = new();

    public static float Range(Random random, float min, float max) => min + (float) random.NextDouble() * (max - min);
    public static int Range(Random random, int min, int max) => random.Next(min, Math.Max(min, max));
    public static float NextFloat(Random random) => (float) random.NextDouble();
    public static T Choose<T>(Random random, params T[] choices) => choices[random.Next(choices.Length)];
    public static T Choose<T>(Random random, List<T> choices) => choices[random.Next(choices.Count)];

    public static float Approach(float value, float target, float step) =>
        value <= target ? Math.Min(value + step, target) : Math.Max(value - step, target);

    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Map(float value, float min, float max, float newMin = 0f, float newMax = 1f) =>
        newMin + (value - min) / (max - min) * (newMax - newMin);
    public static float ClampedMap(float value, float min, float max, float newMin = 0f, float newMax = 1f) =>
        Map(Math.Clamp(value, Math.Min(min, max), Math.Max(min, max)), min, max, newMin, newMax);
    public static float YoYo(float value) => value <= 0.5f ? value * 2f : 2f - value * 2f;

    public static float Angle(Vector2 vector) => MathF.Atan2(vector.Y, vector.X);
    public static Vector2 AngleToVector(float angle, float length) => new(MathF.Cos(angle) * length, MathF.Sin(angle) * length);
    public static Vector2 SafeNormalize(Vector2 vector) => SafeNormalize(vector, Vector2.Zero);
    public static Vector2 SafeNormalize(Vector2 vector, Vector2 ifZero) => vector == Vector2.Zero ? ifZero : Vector2.Normalize(vector);
    public static Vector2 Perpendicular(Vector2 vector) => new(-vector.Y, vector.X);
    public static Vector2 Rotate(Vector2 vector, float angle) => AngleToVector(Angle(vector) + angle, vector.Length());

    /// <summary>"RRGGBB" or "RRGGBBAA", with an optional leading '#'; anything else throws.</summary>
    public static Color HexToColor(string hex) {
        string h = hex.Trim().TrimStart('#');
        if (h.Length != 6 && h.Length != 8) throw new FormatException("Not a hex colour: " + hex);
        byte Part(int i) => byte.Parse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(Part(0), Part(2), Part(4), h.Length == 8 ? Part(6) : (byte) 255);
    }

    /// <summary>Comma list of numbers, "a-b" ranges (inclusive) and "n*k" repeats: "0*2,1-3" is 0,0,1,2,3.</summary>
    public static int[] ReadCSVIntWithTricks(string csv) {
        List<int> result = new();
        foreach (string raw in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            int dash = raw.IndexOf('-', 1), star = raw.IndexOf('*');
            if (star > 0) {
                int value = int.Parse(raw[..star]);
                for (int i = int.Parse(raw[(star + 1)..]); i > 0; i--) result.Add(value);
            } else if (dash > 0) {
                int from = int.Parse(raw[..dash]), to = int.Parse(raw[(dash + 1)..]);
                for (int i = from; from <= to ? i <= to : i >= to; i += from <= to ? 1 : -1) result.Add(i);
            } else {
                result.Add(int.Parse(raw));
            }
        }
        return result.ToArray();
    }
}

/// <summary>Easing curves from 0 to 1; Out and InOut forms are built from the In form.</summary>
public static class Ease {
    private static Func<float, float> Out(Func<float, float> ease) => t => 1f - ease(1f - t);
    private static Func<float, float> InOut(Func<float, float> ease) => t => t <= 0.5f ? ease(t * 2f) / 2f : 1f - ease((1f - t) * 2f) / 2f;
    private static float Back(float t, float s) => t * t * ((s + 1f) * t - s);
    private static float BounceOutCurve(float t) {
        const float n = 7.5625f, d = 2.75f;
        if (t < 1f / d) return n * t * t;
        if (t < 2f / d) return n * (t -= 1.5f / d) * t + 0.75f;
        if (t < 2.5f / d) return n * (t -= 2.25f / d) * t + 0.9375f;
        return n * (t -= 2.625f / d) * t + 0.984375f;
    }

    public static readonly Func<float, float> SineIn = t => 1f - MathF.Cos(t * MathF.PI / 2f);
    public static readonly Func<float, float> SineOut = Out(SineIn), SineInOut = InOut(SineIn);
    public static readonly Func<float, float> QuadIn = t => t * t;
    public static readonly Func<float, float> QuadOut = Out(QuadIn), QuadInOut = InOut(QuadIn);
    public static readonly Func<float, float> CubeIn = t => t * t * t;
    public static readonly Func<float, float> CubeOut = Out(CubeIn), CubeInOut = InOut(CubeIn);
    public static readonly Func<float, float> QuintIn = t => t * t * t * t * t;
    public static readonly Func<float, float> QuintOut = Out(QuintIn), QuintInOut = InOut(QuintIn);
    public static readonly Func<float, float> ExpoIn = t => t <= 0f ? 0f : MathF.Pow(2f, 10f * (t - 1f));
    public static readonly Func<float, float> ExpoOut = Out(ExpoIn), ExpoInOut = InOut(ExpoIn);
    public static readonly Func<float, float> BackIn = t => Back(t, 1.70158f);
    public static readonly Func<float, float> BackOut = Out(BackIn), BackInOut = InOut(BackIn);
    public static readonly Func<float, float> BigBackIn = t => Back(t, 3f);
    public static readonly Func<float, float> BigBackOut = Out(BigBackIn), BigBackInOut = InOut(BigBackIn);
    public static readonly Func<float, float> ElasticIn = t => t <= 0f || t >= 1f ? t : -MathF.Pow(2f, 10f * (t - 1f)) * MathF.Sin((t - 1.075f) * MathF.Tau / 0.3f);
    public static readonly Func<float, float> ElasticOut = Out(ElasticIn), ElasticInOut = InOut(ElasticIn);
    public static readonly Func<float, float> BounceOut = BounceOutCurve;
    public static readonly Func<float, float> BounceIn = Out(BounceOutCurve), BounceInOut = InOut(Out(BounceOutCurve));
}

/// <summary>A quadratic Bézier curve from Begin to End pulled toward Control.</summary>
public struct SimpleCurve(Vector2 begin, Vector2 end, Vector2 control) {
    public Vector2 Begin = begin, End = end, Control = control;

    public Vector2 GetPoint(float percent) {
        float inv = 1f - percent;
        return inv * inv * Begin + 2f * inv * percent * Control + percent * percent * End;
    }
}

/// <summary>
/// Only the two colours are kept, while Monocle's ParticleType also holds size, speed, direction,
/// life and other emission settings, and its copy constructor copies those as well.
/// </summary>
public class ParticleType {
    public Color Color = Color.White, Color2 = Color.White;

    public ParticleType() { }
    public ParticleType(ParticleType copy) { Color = copy.Color; Color2 = copy.Color2; }
}

/// <summary>Emits nothing visible: it counts the particles asked for, by the type's colour at that moment.</summary>
public class ParticleSystem {
    /// <summary>
    /// Counts are keyed by colour, so two types with the same Color share one entry.
    /// </summary>
    public readonly Dictionary<Color, int> Emitted = new();

    public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) =>
        Emitted[type.Color] = Emitted.GetValueOrDefault(type.Color) + amount;

    /// <summary>
    /// direction is dropped and the count is the same as with the plain overload, while Monocle
    /// uses it to aim the emitted particles.
    /// </summary>
    public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) =>
        Emit(type, amount, position, positionRange);
}
