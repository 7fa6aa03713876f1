// Stand-in for the engine's maths helpers (Monocle.Calc, Monocle.Ease): a seeded random stack and the
// plain functions the mod calls. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Calc
    {
        private static readonly Stack<Random> randomStack = new Stack<Random>();
        public static Random Random = new Random();

        public static void PushRandom(int seed)
        {
            randomStack.Push(Random);
            Random = new Random(seed);
        }

        public static void PushRandom(Random random)
        {
            randomStack.Push(Random);
            Random = random;
        }

        public static void PushRandom()
        {
            randomStack.Push(Random);
            Random = new Random();
        }

        public static void PopRandom()
        {
            Random = randomStack.Pop();
        }

        public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];

        public static T Choose<T>(this Random random, List<T> choices) => choices[random.Next(choices.Count)];

        public static float Range(this Random random, float min, float max) => min + random.NextFloat(max - min);

        public static float NextFloat(this Random random) => (float)random.NextDouble();

        public static float NextFloat(this Random random, float max) => random.NextFloat() * max;

        public static float NextAngle(this Random random) => random.NextFloat() * MathHelper.TwoPi;

        public static bool Chance(this Random random, float chance) => random.NextFloat() < chance;

        public static float Approach(float value, float target, float maxMove) =>
            value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);

        public static Vector2 Approach(Vector2 value, Vector2 target, float maxMove)
        {
            if (maxMove == 0f || value == target)
                return value;
            Vector2 difference = target - value;
            if (difference.Length() < maxMove)
                return target;
            difference.Normalize();
            return value + difference * maxMove;
        }

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

        public static Vector2 Clamp(Vector2 value, float minX, float minY, float maxX, float maxY) =>
            new Vector2(Clamp(value.X, minX, maxX), Clamp(value.Y, minY, maxY));

        public static float Map(float value, float min, float max, float newMin = 0f, float newMax = 1f) =>
            (value - min) / (max - min) * (newMax - newMin) + newMin;

        public static float ClampedMap(float value, float min, float max, float newMin = 0f, float newMax = 1f) =>
            MathHelper.Clamp((value - min) / (max - min), 0f, 1f) * (newMax - newMin) + newMin;

        public static bool BetweenInterval(float value, float interval) => value % (interval * 2f) > interval;

        public static float Angle(Vector2 vector) => (float)Math.Atan2(vector.Y, vector.X);

        public static float Angle(Vector2 from, Vector2 to) => (float)Math.Atan2(to.Y - from.Y, to.X - from.X);

        public static Vector2 AngleToVector(float angle, float length) =>
            new Vector2((float)Math.Cos(angle) * length, (float)Math.Sin(angle) * length);

        public static float AngleLerp(float from, float to, float amount) => from + AngleDiff(from, to) * amount;

        public static float AngleDiff(float from, float to)
        {
            float difference = to - from;
            while (difference > MathHelper.Pi)
                difference -= MathHelper.TwoPi;
            while (difference <= -MathHelper.Pi)
                difference += MathHelper.TwoPi;
            return difference;
        }

        public static Vector2 SafeNormalize(this Vector2 vector) => SafeNormalize(vector, Vector2.Zero);

        public static Vector2 SafeNormalize(this Vector2 vector, Vector2 ifZero) =>
            vector == Vector2.Zero ? ifZero : Vector2.Normalize(vector);

        public static Vector2 SafeNormalize(this Vector2 vector, float length) => SafeNormalize(vector) * length;

        public static Vector2 Floor(this Vector2 vector) => new Vector2((float)Math.Floor(vector.X), (float)Math.Floor(vector.Y));

        public static Vector2 Round(this Vector2 vector) => new Vector2((float)Math.Round(vector.X), (float)Math.Round(vector.Y));

        public static float Snap(float value, float increment) => (float)Math.Round(value / increment) * increment;

        public static bool IsInRange<T>(this T[] array, int index) => index >= 0 && index < array.Length;

        public static bool IsInRange<T>(this List<T> list, int index) => index >= 0 && index < list.Count;

        public static Color HexToColor(string hex)
        {
            string digits = hex.TrimStart('#');
            if (digits.Length < 6)
                return Color.White;
            int red = int.Parse(digits.Substring(0, 2), NumberStyles.HexNumber);
            int green = int.Parse(digits.Substring(2, 2), NumberStyles.HexNumber);
            int blue = int.Parse(digits.Substring(4, 2), NumberStyles.HexNumber);
            return new Color(red, green, blue);
        }

        public static Vector2 Perpendicular(this Vector2 vector) => new Vector2(-vector.Y, vector.X);

        public static float YoYo(float value) => value <= 0.5f ? value * 2f : 1f - (value - 0.5f) * 2f;
    }

    // Picks one of its choices at random, by weight.
    public class Chooser<T>
    {
        private readonly List<(T Value, float Weight)> choices = new List<(T, float)>();

        public Chooser(T firstChoice, float weight)
        {
            Add(firstChoice, weight);
        }

        public Chooser<T> Add(T choice, float weight)
        {
            choices.Add((choice, weight));
            return this;
        }

        public T Choose()
        {
            float total = 0f;
            foreach (var (_, weight) in choices)
                total += weight;
            float at = Calc.Random.NextFloat() * total;
            foreach (var (value, weight) in choices)
            {
                if (at < weight)
                    return value;
                at -= weight;
            }
            return choices[choices.Count - 1].Value;
        }
    }

    public static class Ease
    {
        public delegate float Easer(float t);

        public static readonly Easer Linear = t => t;
        public static readonly Easer SineIn = t => -(float)Math.Cos(MathHelper.PiOver2 * t) + 1f;
        public static readonly Easer SineOut = t => (float)Math.Sin(MathHelper.PiOver2 * t);
        public static readonly Easer SineInOut = t => -(float)Math.Cos(MathHelper.Pi * t) / 2f + 0.5f;
        public static readonly Easer QuadIn = t => t * t;
        public static readonly Easer QuadOut = Invert(QuadIn);
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = Invert(CubeIn);
        public static readonly Easer CubeInOut = Follow(CubeIn, CubeOut);
        public static readonly Easer BackIn = t => t * t * (2.70158f * t - 1.70158f);
        public static readonly Easer BackOut = Invert(BackIn);

        public static Easer Invert(Easer easer) => t => 1f - easer(1f - t);

        public static Easer Follow(Easer first, Easer second) =>
            t => t <= 0.5f ? first(t * 2f) / 2f : second(t * 2f - 1f) / 2f + 0.5f;
    }
}
