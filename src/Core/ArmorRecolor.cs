using System;

namespace EventRewards.Core
{
    /// <summary>
    /// Applies a player's armour look to albedo texels in Unity's texture orientation: row 0 at the bottom.
    /// Pure per-texel arithmetic with no Unity types.
    /// </summary>
    public static class ArmorRecolor
    {
        /// <summary>The texture name the Fenring eye region applies to.</summary>
        public const string FenringTexture = "FenringArmor_d";

        /// <summary>The Fenring texture's eye region in UV space.</summary>
        public static readonly UvRect FenringEyeRegion = new UvRect(0.85f, 0.40625f, 1f, 0.875f);

        /// <summary>The eye region for a texture: the Fenring eye region, or the whole texture for any other.</summary>
        public static UvRect EyeRegionFor(string textureName)
        {
            // An exact, case-sensitive name match. Any other name puts the eye test over the whole
            // texture.
            return textureName == FenringTexture ? FenringEyeRegion : UvRect.Whole;
        }

        /// <summary>
        /// Applies <paramref name="look"/> in place over a whole texture. <paramref name="rgba"/> is
        /// <paramref name="width"/> × <paramref name="height"/> × 4 bytes, R G B A, not premultiplied.
        /// Inside <paramref name="eyeRegion"/> texels matching the eye rule take the eye colour; elsewhere
        /// the desaturation, fur and accent apply. Inside a region smaller than the whole texture fur and
        /// accent are left off. <paramref name="emission"/>, where supplied, receives the eye colour at
        /// each texel's eye weight, four bytes per texel.
        /// Returns the number of texels the eye rule selected.
        /// </summary>
        public static int Apply(byte[] rgba, int width, int height, ArmorLook look, UvRect eyeRegion,
            byte[] emission)
        {
            if (rgba == null)
            {
                throw new ArgumentNullException(nameof(rgba));
            }
            if (look == null)
            {
                throw new ArgumentNullException(nameof(look));
            }
            // Buffers longer than width × height × 4 are accepted; bytes past that length are left
            // untouched.
            if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            {
                throw new ArgumentException("rgba is smaller than width × height × 4");
            }
            if (emission != null && emission.Length < width * height * 4)
            {
                throw new ArgumentException("emission is smaller than width × height × 4");
            }

            // Colours are unpacked as 0xRRGGBB into 0..1. For 0xFF1A1A that gives eyeR 1 and eyeG
            // = eyeB = 26/255 ≈ 0.102.
            float eyeR = ((look.EyeColor >> 16) & 0xFF) / 255f;
            float eyeG = ((look.EyeColor >> 8) & 0xFF) / 255f;
            float eyeB = (look.EyeColor & 0xFF) / 255f;
            float accentR = ((look.AccentColor >> 16) & 0xFF) / 255f;
            float accentG = ((look.AccentColor >> 8) & 0xFF) / 255f;
            float accentB = (look.AccentColor & 0xFF) / 255f;
            float furR = ((look.FurColor >> 16) & 0xFF) / 255f;
            float furG = ((look.FurColor >> 8) & 0xFF) / 255f;
            float furB = (look.FurColor & 0xFF) / 255f;

            // Fur and accent are suppressed only inside a real sub-rectangle. With the whole
            // texture as the region, non-eye texels anywhere still get fur and accent.
            bool hasRegion = !IsWhole(eyeRegion);
            // Read once here instead of for every texel.
            bool defaultFurAndBand = look.HasDefaultFurAndBand;
            int eyeTexels = 0;

            for (int y = 0; y < height; y++)
            {
                // Row 0 of the bytes is the bottom of the image; V is measured 0..1 from there.
                float v = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    float r = rgba[i] / 255f;
                    float g = rgba[i + 1] / 255f;
                    float b = rgba[i + 2] / 255f;
                    // Hue, saturation and value come from the original colour and feed the eye,
                    // fur and accent tests. The accent saturation is the only one that may be
                    // re-read below.
                    RgbToHsv(r, g, b, out float hue, out float sat, out float val);

                    // Texels with alpha below PaddingAlpha are judged by the padding band.
                    float u = (x + 0.5f) / width;
                    // Outside the region the weight is zero, so the texel skips the eye path and
                    // its emission is black.
                    float eyeWeight = eyeRegion.Contains(u, v)
                        ? EyeWeight(hue, sat, val, rgba[i + 3] < PaddingAlpha) : 0f;
                    float outR = r, outG = g, outB = b;
                    if (eyeWeight > 0f)
                    {
                        // Any weight above zero is counted, however faint the blend.
                        eyeTexels++;
                        // The target is the eye colour scaled by the texel's value, so the shading
                        // survives. At val 0.5 and full weight, red 1 becomes 0.5.
                        outR = Lerp(r, eyeR * val, eyeWeight);
                        outG = Lerp(g, eyeG * val, eyeWeight);
                        outB = Lerp(b, eyeB * val, eyeWeight);
                    }
                    else
                    {
                        // Desaturate first, then the fur and the accent.
                        if (look.Desaturate > 0f)
                        {
                            // Rec. 601 luma weights. They sum to 1, so a grey texel stays the same
                            // grey.
                            float gray = 0.299f * outR + 0.587f * outG + 0.114f * outB;
                            outR = Lerp(outR, gray, look.Desaturate);
                            outG = Lerp(outG, gray, look.Desaturate);
                            outB = Lerp(outB, gray, look.Desaturate);
                        }

                        bool inRegion = hasRegion && eyeRegion.Contains(u, v);
                        // A strength of zero or less skips the mask evaluation entirely.
                        float furWeight = inRegion || look.FurStrength <= 0f ? 0f
                            : FurWeight(hue, sat, val) * look.FurStrength;
                        if (furWeight > 0f)
                        {
                            // Scaled by the texel's own value so the fur's grain survives.
                            float scale = val / FurValueRef;
                            // At val 0.3 the scale is 1 and the fur colour lands exactly. At val
                            // 0.6 the scale is 2 and each channel clamps at 1.
                            outR = Lerp(outR, Clamp01(furR * scale), furWeight);
                            outG = Lerp(outG, Clamp01(furG * scale), furWeight);
                            outB = Lerp(outB, Clamp01(furB * scale), furWeight);
                        }

                        // Unless the look is at the fur and band defaults, the accent's saturation is
                        // re-read from the desaturated colour.
                        float accentSat = sat;
                        // Accent weight rises as saturation falls. Re-reading saturation after
                        // desaturation therefore widens the accent mask; looks at the defaults
                        // keep the original saturation.
                        if (!defaultFurAndBand && look.Desaturate > 0f)
                        {
                            // Only the saturation is re-read. The accent still uses the original
                            // value.
                            RgbToHsv(outR, outG, outB, out _, out accentSat, out _);
                        }
                        float accentWeight = inRegion ? 0f
                            : AccentWeight(accentSat, val, look.AccentMinValue, look.AccentRamp) * look.AccentStrength;
                        if (accentWeight > 0f)
                        {
                            // Scale runs from 0.6 at val 0 to 1.2 at val 1, so bright trim can
                            // clamp per channel.
                            float scale = 0.6f + 0.6f * val;
                            outR = Lerp(outR, Clamp01(accentR * scale), accentWeight);
                            outG = Lerp(outG, Clamp01(accentG * scale), accentWeight);
                            outB = Lerp(outB, Clamp01(accentB * scale), accentWeight);
                        }
                    }

                    // The alpha byte is never written, so transparency and padding stay as they
                    // were.
                    rgba[i] = ToByte(outR);
                    rgba[i + 1] = ToByte(outG);
                    rgba[i + 2] = ToByte(outB);

                    if (emission != null)
                    {
                        // The eye colour at the eye weight and the texel's value, black elsewhere.
                        float emit = eyeWeight * val;
                        emission[i] = ToByte(eyeR * emit);
                        emission[i + 1] = ToByte(eyeG * emit);
                        emission[i + 2] = ToByte(eyeB * emit);
                        // Emission is always written fully opaque, including the black texels.
                        emission[i + 3] = 255;
                    }
                }
            }
            return eyeTexels;
        }

        /// <summary>Whether the rectangle covers the whole texture.</summary>
        private static bool IsWhole(UvRect r)
        {
            // A rectangle that reaches or passes every edge counts as whole, even if it overshoots
            // 0..1.
            return r.U0 <= 0f && r.V0 <= 0f && r.U1 >= 1f && r.V1 >= 1f;
        }

        /// <summary>The eye's hue in degrees.</summary>
        public const float EyeHueCenter = 195f;

        /// <summary>
        /// Full weight within 30° of the centre (165°–225°), fading to nothing beyond 45°
        /// (150°–240°).
        /// </summary>
        public const float EyeHueFull = 30f;
        public const float EyeHueZero = 45f;

        /// <summary>
        /// Saturation fades in between 0.36 and 0.46.
        /// </summary>
        public const float EyeSatZero = 0.36f;

        public const float EyeSatFull = 0.46f;
        /// <summary>
        /// Value fades in from 0.03 to full at 0.12, so only near-black texels are excluded.
        /// </summary>
        public const float EyeValZero = 0.03f;

        public const float EyeValFull = 0.12f;

        /// <summary>Texels with alpha below this are padding.</summary>
        public const byte PaddingAlpha = 128;

        /// <summary>The padding band's saturation floor and its full-weight point.</summary>
        public const float PaddingSatZero = 0.15f;

        /// <summary>
        /// A lower band than the eye's own 0.36–0.46, so paler texels under low alpha still count.
        /// </summary>
        public const float PaddingSatFull = 0.25f;

        /// <summary>
        /// The pair is reversed on purpose. The accent takes unsaturated texels: full at saturation
        /// 0.12 or below, none at 0.22 or above.
        /// </summary>
        public const float AccentSatFull = 0.12f;

        public const float AccentSatZero = 0.22f;

        public const float AccentValZero = 0.45f;

        public const float AccentValFull = 0.65f;

        /// <summary>Fur mask, hue in degrees: full from 345° through red and orange to 45°, gone by 60°
        /// and below 330°.</summary>
        public const float FurHueFullLow = 345f;

        /// <summary>
        /// The full and fade bands wrap through 0°. Full runs 345°–360° and 0°–45°; fades cover
        /// 330°–345° and 45°–60°.
        /// </summary>
        public const float FurHueFullHigh = 45f;
        public const float FurHueZeroLow = 330f;
        public const float FurHueZeroHigh = 60f;

        /// <summary>
        /// Fur needs saturation 0.12–0.22 to fade in and value 0.03–0.08, so greys and black are
        /// excluded whatever their hue.
        /// </summary>
        public const float FurSatZero = 0.12f;

        public const float FurSatFull = 0.22f;
        public const float FurValZero = 0.03f;
        public const float FurValFull = 0.08f;

        /// <summary>The fur colour is scaled by the texel's value over this.</summary>
        public const float FurValueRef = 0.3f;

        /// <summary>Eye-check weight for one texel given its hue in degrees, saturation and value. The
        /// <paramref name="padding"/> texels use the padding saturation band.</summary>
        public static float EyeWeight(float hue, float sat, float val, bool padding = false)
        {
            float hueDistance = Math.Abs(hue - EyeHueCenter);
            // The shorter way round the circle is used. Hue 10° is 185° from the 195° centre,
            // which becomes 175°.
            if (hueDistance > 180f)
            {
                hueDistance = 360f - hueDistance;
            }
            float hueWeight = 1f - SmoothStep(EyeHueFull, EyeHueZero, hueDistance);
            float satWeight = padding
                ? SmoothStep(PaddingSatZero, PaddingSatFull, sat)
                : SmoothStep(EyeSatZero, EyeSatFull, sat);
            float valWeight = SmoothStep(EyeValZero, EyeValFull, val);
            return hueWeight * satWeight * valWeight;
        }

        /// <summary>The accent curve at the default floor and ramp.</summary>
        public static float AccentWeight(float sat, float val)
        {
            return AccentWeight(sat, val, ArmorLook.DefaultAccentMinValue, ArmorLook.DefaultAccentRamp);
        }

        /// <summary>The accent curve with the player's floor and ramp.</summary>
        public static float AccentWeight(float sat, float val, float minValue, float ramp)
        {
            // The top is capped at 1. The default floor and ramp give a band of 0.45–0.65.
            float top = Math.Min(1f, minValue + ramp);
            // When the floor reaches 1 the band has no width. The hard step lets texels at value 1
            // count, which SmoothStep (0 at x ≤ edge0) would not.
            float valueFactor = minValue >= top ? (val >= top ? 1f : 0f)
                : SmoothStep(minValue, top, val);
            return (1f - SmoothStep(AccentSatFull, AccentSatZero, sat)) * valueFactor;
        }

        /// <summary>Weight of one texel against the fur mask.</summary>
        public static float FurWeight(float hue, float sat, float val)
        {
            float hueWeight;
            // Hue is in [0, 360), so this covers the wrapped full band.
            if (hue <= FurHueFullHigh || hue >= FurHueFullLow)
            {
                hueWeight = 1f;
            }
            else if (hue < 180f)
            {
                hueWeight = 1f - SmoothStep(FurHueFullHigh, FurHueZeroHigh, hue);
            }
            else
            {
                hueWeight = SmoothStep(FurHueZeroLow, FurHueFullLow, hue);
            }
            return hueWeight
                * SmoothStep(FurSatZero, FurSatFull, sat)
                * SmoothStep(FurValZero, FurValFull, val);
        }

        /// <summary>
        /// RGB in 0..1 to hue in degrees (0–360), saturation and value in 0..1.
        /// </summary>
        public static void RgbToHsv(float r, float g, float b, out float hue, out float sat, out float val)
        {
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            val = max;
            float chroma = max - min;
            // Black has no saturation. The check avoids dividing by zero.
            sat = max > 0f ? chroma / max : 0f;
            // Greys report hue 0, which is inside the full fur hue band. Their zero saturation
            // still gives them no fur weight.
            if (chroma <= 0f)
            {
                hue = 0f;
                return;
            }
            if (max == r)
            {
                // The % 6 can leave a negative sector, which the wrap below corrects. For r 1, g
                // 0, b 0.5: −0.5 × 60 = −30, which becomes 330°.
                hue = 60f * (((g - b) / chroma) % 6f);
            }
            else if (max == g)
            {
                hue = 60f * ((b - r) / chroma + 2f);
            }
            else
            {
                hue = 60f * ((r - g) / chroma + 4f);
            }
            if (hue < 0f)
            {
                hue += 360f;
            }
        }

        /// <summary>The usual smoothstep between the two edges: 0 below, 1 above.</summary>
        public static float SmoothStep(float edge0, float edge1, float x)
        {
            // The edge tests run first. Equal edges therefore never reach the division.
            if (x <= edge0)
            {
                return 0f;
            }
            if (x >= edge1)
            {
                return 1f;
            }
            float t = (x - edge0) / (edge1 - edge0);
            return t * t * (3f - 2f * t);
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f)
            {
                return 0f;
            }
            return v > 1f ? 1f : v;
        }

        private static byte ToByte(float v)
        {
            // Rounds to nearest: 0.5 × 255 + 0.5 = 128.
            return (byte)(Clamp01(v) * 255f + 0.5f);
        }
    }
}
