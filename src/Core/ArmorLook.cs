using System;
using System.Globalization;

namespace EventRewards.Core
{
    /// <summary>The per-player armour-recolour settings.</summary>
    public sealed class ArmorLook : IEquatable<ArmorLook>
    {
        /// <summary>The default eye-glow colour.</summary>
        public const int DefaultEyeColor = 0xFF1A1A;

        /// <summary>The default eye-glow strength.</summary>
        public const float DefaultEyeGlow = 1.5f;

        /// <summary>The default tint for the accent trim.</summary>
        public const int DefaultAccentColor = 0x8A0F12;

        /// <summary>How strongly an accent texel takes the new colour.</summary>
        public const float DefaultAccentStrength = 0.8f;

        /// <summary>
        /// Zero by default, so a new look keeps the texture's colours and the desaturation step is
        /// skipped.
        /// </summary>
        public const float DefaultDesaturate = 0f;

        /// <summary>The default fur colour: the same as the default accent colour.</summary>
        public const int DefaultFurColor = DefaultAccentColor;

        /// <summary>
        /// Fur recolouring is off by default, so the default fur colour has no visible effect until
        /// the strength is raised.
        /// </summary>
        public const float DefaultFurStrength = 0f;

        /// <summary>
        /// The value at which the accent ramp starts. Texels darker than this get no accent.
        /// </summary>
        public const float DefaultAccentMinValue = 0.45f;

        /// <summary>
        /// With the default floor the accent reaches full weight at 0.45 + 0.2 = 0.65 value.
        /// </summary>
        public const float DefaultAccentRamp = 0.2f;

        /// <summary>Eye-glow minimum.</summary>
        public const float MinEyeGlow = 0f;

        /// <summary>Eye-glow cap; anything above this is clamped.</summary>
        public const float MaxEyeGlow = 8f;

        /// <summary>Accent-strength minimum. Zero leaves the trim on the plain texture.</summary>
        public const float MinAccentStrength = 0f;

        /// <summary>Accent-strength cap.</summary>
        public const float MaxAccentStrength = 1f;

        /// <summary>Desaturation minimum. Zero leaves the texture in full colour.</summary>
        public const float MinDesaturate = 0f;

        /// <summary>Desaturation cap. One is full desaturation.</summary>
        public const float MaxDesaturate = 1f;

        /// <summary>Fur-strength minimum. Zero leaves the fur unchanged.</summary>
        public const float MinFurStrength = 0f;

        /// <summary>Fur-strength cap.</summary>
        public const float MaxFurStrength = 1f;

        /// <summary>Accent-threshold minimum.</summary>
        public const float MinAccentMinValue = 0f;

        /// <summary>Accent-threshold cap.</summary>
        public const float MaxAccentMinValue = 1f;

        /// <summary>Smallest ramp above the threshold.</summary>
        public const float MinAccentRamp = 0.01f;

        /// <summary>Largest ramp above the threshold.</summary>
        public const float MaxAccentRamp = 1f;

        /// <summary>Every setting key <see cref="ArmorLook"/> stores.</summary>
        public static readonly string[] Keys = {
            EyeColorKey, EyeGlowKey, AccentColorKey, AccentStrengthKey, DesaturateKey,
            FurColorKey, FurStrengthKey, AccentMinValueKey, AccentRampKey,
        };

        /// <summary>
        /// Keys, above, reads these constants. They are compile-time constants, so their
        /// declaration order is irrelevant to it.
        /// </summary>
        public const string EyeColorKey = "eyeColor";
        public const string EyeGlowKey = "eyeGlow";
        public const string AccentColorKey = "accentColor";
        public const string AccentStrengthKey = "accentStrength";
        public const string DesaturateKey = "desaturate";
        public const string FurColorKey = "furColor";
        public const string FurStrengthKey = "furStrength";
        public const string AccentMinValueKey = "accentMinValue";
        public const string AccentRampKey = "accentRamp";

        /// <summary>The settings every player starts with.</summary>
        public static readonly ArmorLook Default = new ArmorLook(DefaultEyeColor, DefaultEyeGlow,
            DefaultAccentColor, DefaultAccentStrength, DefaultDesaturate);

        /// <summary>A look with the default fur and accent band.</summary>
        public ArmorLook(int eyeColor, float eyeGlow, int accentColor, float accentStrength, float desaturate)
            : this(eyeColor, eyeGlow, accentColor, accentStrength, desaturate,
                DefaultFurColor, DefaultFurStrength, DefaultAccentMinValue, DefaultAccentRamp)
        {
        }

        /// <summary>A full look.</summary>
        public ArmorLook(int eyeColor, float eyeGlow, int accentColor, float accentStrength, float desaturate,
            int furColor, float furStrength, float accentMinValue, float accentRamp)
        {
            // Only the low 24 bits are kept, so 0xFF123456 and 0x123456 give the same look. Equals
            // and the hash codes then agree for both.
            EyeColor = eyeColor & 0xFFFFFF;
            EyeGlow = Clamp(eyeGlow, MinEyeGlow, MaxEyeGlow);
            AccentColor = accentColor & 0xFFFFFF;
            AccentStrength = Clamp(accentStrength, MinAccentStrength, MaxAccentStrength);
            Desaturate = Clamp(desaturate, MinDesaturate, MaxDesaturate);
            FurColor = furColor & 0xFFFFFF;
            FurStrength = Clamp(furStrength, MinFurStrength, MaxFurStrength);
            // NaN falls back to the default threshold, not to the floor that Clamp would give for
            // NaN.
            AccentMinValue = float.IsNaN(accentMinValue)
                ? DefaultAccentMinValue : Clamp(accentMinValue, MinAccentMinValue, MaxAccentMinValue);
            // The ramp floor is 0.01, so a NaN or tiny ramp can never make the accent band
            // zero-width through this field.
            AccentRamp = float.IsNaN(accentRamp)
                ? DefaultAccentRamp : Clamp(accentRamp, MinAccentRamp, MaxAccentRamp);
        }

        public int EyeColor { get; }
        public float EyeGlow { get; }
        public int AccentColor { get; }
        public float AccentStrength { get; }
        public float Desaturate { get; }
        public int FurColor { get; }
        public float FurStrength { get; }
        public float AccentMinValue { get; }

        public float AccentRamp { get; }

        /// <summary>Whether <paramref name="key"/> is one of the numeric settings, and the value is in range.</summary>
        public static bool IsValid(string key, float value)
        {
            // NaN fails every range test and so is invalid. Colour keys also return false here;
            // use IsColorKey for them.
            switch (key)
            {
                case EyeGlowKey: return value >= MinEyeGlow && value <= MaxEyeGlow;
                case AccentStrengthKey: return value >= MinAccentStrength && value <= MaxAccentStrength;
                case DesaturateKey: return value >= MinDesaturate && value <= MaxDesaturate;
                case FurStrengthKey: return value >= MinFurStrength && value <= MaxFurStrength;
                case AccentMinValueKey: return value >= MinAccentMinValue && value <= MaxAccentMinValue;
                case AccentRampKey: return value >= MinAccentRamp && value <= MaxAccentRamp;
                default: return false;
            }
        }

        /// <summary>Whether <paramref name="key"/> is one of the colour settings.</summary>
        public static bool IsColorKey(string key)
        {
            return key == EyeColorKey || key == AccentColorKey || key == FurColorKey;
        }

        public bool Equals(ArmorLook other)
        {
            // Exact float comparison is sound here because every value was clamped once in the
            // constructor and never changes afterwards.
            return other != null
                && EyeColor == other.EyeColor && EyeGlow == other.EyeGlow
                && AccentColor == other.AccentColor && AccentStrength == other.AccentStrength
                && Desaturate == other.Desaturate
                && FurColor == other.FurColor && FurStrength == other.FurStrength
                && AccentMinValue == other.AccentMinValue && AccentRamp == other.AccentRamp;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ArmorLook);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Standard multiply-by-31 combine. Overflow is meant to wrap, so it runs
                // unchecked.
                int hash = EyeColor;
                hash = hash * 31 + EyeGlow.GetHashCode();
                hash = hash * 31 + AccentColor;
                hash = hash * 31 + AccentStrength.GetHashCode();
                hash = hash * 31 + Desaturate.GetHashCode();
                hash = hash * 31 + FurColor;
                hash = hash * 31 + FurStrength.GetHashCode();
                hash = hash * 31 + AccentMinValue.GetHashCode();
                hash = hash * 31 + AccentRamp.GetHashCode();
                return hash;
            }
        }

        /// <summary>Whether the fur and the accent band are at their defaults.</summary>
        public bool HasDefaultFurAndBand
        {
            get
            {
                // Exact matches against the defaults. Any fur strength above zero, or any other
                // band, selects the longer cache key.
                return FurColor == DefaultFurColor && FurStrength == 0f
                    && AccentMinValue == DefaultAccentMinValue && AccentRamp == DefaultAccentRamp;
            }
        }

        /// <summary>A stable token for this look.</summary>
        public string CacheKey
        {
            get
            {
                // Num keeps at most three decimals, so looks that differ by less than 0.001 share
                // a key even though Equals tells them apart. The default look yields
                // "FF1A1A/1.5/8A0F12/0.8/0".
                string baseKey = FormatColor(EyeColor) + "/" + Num(EyeGlow)
                    + "/" + FormatColor(AccentColor) + "/" + Num(AccentStrength) + "/" + Num(Desaturate);
                // Looks at the fur and band defaults keep the five-field key; all other looks
                // append four more fields.
                return HasDefaultFurAndBand
                    ? baseKey
                    : baseKey + "/" + FormatColor(FurColor) + "/" + Num(FurStrength)
                        + "/" + Num(AccentMinValue) + "/" + Num(AccentRamp);
            }
        }

        public override string ToString()
        {
            return CacheKey;
        }

        /// <summary>
        /// Parses a hex colour: six digits, with or without a leading "#". Anything else is rejected,
        /// three-digit shorthand and alpha included.
        /// </summary>
        public static bool TryParseColor(string text, out int rgb)
        {
            rgb = 0;
            // Null is rejected, and rgb stays 0.
            if (text == null)
            {
                return false;
            }
            // Surrounding whitespace is trimmed first, so " #8A0F12 " parses. Only one leading "#"
            // is stripped.
            string s = text.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                s = s.Substring(1);
            }
            if (s.Length != 6)
            {
                return false;
            }
            foreach (char ch in s)
            {
                // This explicit check is needed because NumberStyles.HexNumber would accept
                // leading or trailing white space inside the six characters, such as " ABCDE".
                bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!hex)
                {
                    return false;
                }
            }
            // Six hex digits are at most 0xFFFFFF, so this cannot overflow and the result is never
            // negative.
            rgb = int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>A six-digit hex colour, the inverse of <see cref="TryParseColor"/>.</summary>
        public static string FormatColor(int rgb)
        {
            // Uppercase and zero-padded: 0x0A0B0C becomes "0A0B0C", which TryParseColor reads back
            // unchanged.
            return (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
        }

        private static string Num(float v)
        {
            // The invariant culture always gives a "." decimal point. Trailing zeros are dropped
            // and anything past three decimals is rounded: 0.45 gives "0.45", 0.1234 gives
            // "0.123".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static float Clamp(float v, float min, float max)
        {
            // NaN takes the floor.
            if (float.IsNaN(v)) { return min; }
            if (v < min) { return min; }
            if (v > max) { return max; }
            return v;
        }
    }

    /// <summary>An axis-aligned rectangle of UV space: 0..1 across the texture, V up like Unity's.</summary>
    public struct UvRect
    {
        /// <summary>
        /// The corners are not ordered or checked. A rectangle with U0 &gt; U1 or V0 &gt; V1
        /// contains no point.
        /// </summary>
        public UvRect(float u0, float v0, float u1, float v1)
        {
            U0 = u0;
            V0 = v0;
            U1 = u1;
            V1 = v1;
        }

        public float U0;
        public float V0;
        public float U1;
        public float V1;

        public bool Contains(float u, float v)
        {
            // Both edges are inclusive, so a texel centre lying exactly on the border counts as
            // inside.
            return u >= U0 && u <= U1 && v >= V0 && v <= V1;
        }

        public static readonly UvRect Whole = new UvRect(0f, 0f, 1f, 1f);
    }
}
