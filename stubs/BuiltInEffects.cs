// Stand-in for the host program's plug-in API (PaintDotNet.Effects): the host's own effects that
// the plug-ins run, each rendering the rectangles it is asked for from SrcArgs into DstArgs.
using System;
using System.Collections.Generic;
using System.Drawing;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.Effects
{
    /// <summary>Base of the built-in effects: they keep the token and render pixel by pixel.</summary>
    public abstract class BuiltInEffect : PropertyBasedEffect
    {
        protected PropertyBasedEffectConfigToken Token;

        protected BuiltInEffect(string name) : base(name, null, null, new EffectOptions { Flags = EffectFlags.Configurable }) { }

        protected int GetInt(object propertyName) => Token.GetProperty<Int32Property>(propertyName).Value;

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            Token = newToken;
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            for (int i = startIndex; i < startIndex + length; i++)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        protected abstract void Render(Surface dst, Surface src, Rectangle rect);
    }

    /// <summary>
    /// Fractal noise between the primary and the secondary colour (black and white by default),
    /// laid over the source with the mixing mode. The noise depends on the position alone, so
    /// rectangles rendered apart meet without seams.
    /// </summary>
    public sealed class CloudsEffect : BuiltInEffect
    {
        public enum PropertyNames
        {
            Scale,
            Roughness,
            MixingMode,
            Seed,
        }

        public CloudsEffect() : base("Clouds") { }

        protected override PropertyCollection OnCreatePropertyCollection() => new PropertyCollection(new Property[]
        {
            new Int32Property(PropertyNames.Scale, 250, 2, 1000),
            new DoubleProperty(PropertyNames.Roughness, 0.5, 0, 1),
            new StaticListChoiceProperty(PropertyNames.MixingMode, new object[] { new UserBlendOps.NormalBlendOp(), new UserBlendOps.OverlayBlendOp() }, 0),
            new Int32Property(PropertyNames.Seed, 0, 0, int.MaxValue),
        });

        protected override void Render(Surface dst, Surface src, Rectangle rect)
        {
            int scale = GetInt(PropertyNames.Scale), seed = GetInt(PropertyNames.Seed);
            double roughness = Token.GetProperty<DoubleProperty>(PropertyNames.Roughness).Value;
            UserBlendOp mixingMode = (UserBlendOp)Token.GetProperty(PropertyNames.MixingMode).Value;
            ColorBgra primary = EnvironmentParameters.PrimaryColor, secondary = EnvironmentParameters.SecondaryColor;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    // Octaves from the scale down to single pixels, each half the size and
                    // weighted by roughness times the one before.
                    double sum = 0, amplitude = 1, total = 0;
                    for (double size = scale; size >= 1; size /= 2)
                    {
                        sum += amplitude * Noise(x / size, y / size, seed + (int)size);
                        total += amplitude;
                        amplitude *= roughness;
                    }
                    ColorBgra cloud = ColorBgra.Lerp(primary, secondary, sum / total);
                    dst[x, y] = mixingMode.Apply(src[x, y], cloud);
                }
            }
        }

        /// <summary>Smoothly interpolated value noise in 0..1 over a lattice of hashed values.</summary>
        private static double Noise(double x, double y, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            fx = fx * fx * (3 - (2 * fx));
            fy = fy * fy * (3 - (2 * fy));
            double top = Lattice(x0, y0, seed) + ((Lattice(x0 + 1, y0, seed) - Lattice(x0, y0, seed)) * fx);
            double bottom = Lattice(x0, y0 + 1, seed) + ((Lattice(x0 + 1, y0 + 1, seed) - Lattice(x0, y0 + 1, seed)) * fx);
            return top + ((bottom - top) * fy);
        }

        private static double Lattice(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)((x * 374761393) + (y * 668265263) + (seed * 1442695041));
                h = (h ^ (h >> 13)) * 1274126177;
                h ^= h >> 16;
                return h / (double)uint.MaxValue;
            }
        }
    }

    /// <summary>Gaussian blur of the given radius (0 copies); transparent pixels lend no colour.</summary>
    public sealed class GaussianBlurEffect : BuiltInEffect
    {
        public enum PropertyNames
        {
            Radius,
        }

        public GaussianBlurEffect() : base("Gaussian Blur") { }

        protected override PropertyCollection OnCreatePropertyCollection() =>
            new PropertyCollection(new Property[] { new Int32Property(PropertyNames.Radius, 2, 0, 200) });

        protected override void Render(Surface dst, Surface src, Rectangle rect)
        {
            int radius = GetInt(PropertyNames.Radius);
            double sigma = Math.Max(radius / 2.0, 0.5);
            float[] weights = new float[(2 * radius) + 1];
            for (int d = -radius; d <= radius; d++)
            {
                weights[d + radius] = (float)Math.Exp(-d * d / (2 * sigma * sigma));
            }
            // The weights run along rows first, then down columns; both passes skip the pixels
            // beyond the edge of the picture.
            int top = Math.Max(0, rect.Top - radius), bottom = Math.Min(src.Height, rect.Bottom + radius);
            ColorBgra[,] rows = new ColorBgra[bottom - top, rect.Width];
            List<ColorBgra> colors = new List<ColorBgra>();
            List<float> used = new List<float>();
            for (int y = top; y < bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    colors.Clear();
                    used.Clear();
                    for (int d = Math.Max(-radius, -x); d <= radius && x + d < src.Width; d++)
                    {
                        colors.Add(src[x + d, y]);
                        used.Add(weights[d + radius]);
                    }
                    rows[y - top, x - rect.Left] = Surface.WeightedMix(colors, used);
                }
            }
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    colors.Clear();
                    used.Clear();
                    for (int d = Math.Max(-radius, -y); d <= radius && y + d < src.Height; d++)
                    {
                        colors.Add(rows[y + d - top, x - rect.Left]);
                        used.Add(weights[d + radius]);
                    }
                    dst[x, y] = Surface.WeightedMix(colors, used);
                }
            }
        }
    }

    /// <summary>
    /// For each channel, the value at the given percentile of the square neighbourhood: 50 is the
    /// median, 0 the minimum and 100 the maximum.
    /// </summary>
    public sealed class MedianEffect : BuiltInEffect
    {
        public enum PropertyNames
        {
            Radius,
            Percentile,
        }

        public MedianEffect() : base("Median") { }

        protected override PropertyCollection OnCreatePropertyCollection() => new PropertyCollection(new Property[]
        {
            new Int32Property(PropertyNames.Radius, 10, 1, 200),
            new Int32Property(PropertyNames.Percentile, 50, 0, 100),
        });

        protected override void Render(Surface dst, Surface src, Rectangle rect)
        {
            int radius = GetInt(PropertyNames.Radius), percentile = GetInt(PropertyNames.Percentile);
            int[,] counts = new int[4, 256];
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int top = Math.Max(0, y - radius), bottom = Math.Min(src.Height - 1, y + radius);
                Array.Clear(counts, 0, counts.Length);
                // The counts slide along the row: the column entering on the right is added and
                // the one leaving on the left taken away.
                for (int x = rect.Left - (2 * radius); x < rect.Right; x++)
                {
                    CountColumn(src, counts, x + radius, top, bottom, 1);
                    if (x > rect.Left)
                    {
                        CountColumn(src, counts, x - radius - 1, top, bottom, -1);
                    }
                    if (x >= rect.Left)
                    {
                        int n = (Math.Min(src.Width - 1, x + radius) - Math.Max(0, x - radius) + 1) * (bottom - top + 1);
                        int rank = (int)Math.Round(percentile / 100.0 * (n - 1));
                        dst[x, y] = ColorBgra.FromBgra(ValueAt(counts, 0, rank), ValueAt(counts, 1, rank), ValueAt(counts, 2, rank), ValueAt(counts, 3, rank));
                    }
                }
            }
        }

        private static unsafe void CountColumn(Surface src, int[,] counts, int x, int top, int bottom, int change)
        {
            if (x < 0 || x >= src.Width)
            {
                return;
            }
            for (int y = top; y <= bottom; y++)
            {
                byte* pixel = (byte*)src.GetPointPointerUnchecked(x, y);
                for (int channel = 0; channel < 4; channel++)
                {
                    counts[channel, pixel[channel]] += change;
                }
            }
        }

        private static byte ValueAt(int[,] counts, int channel, int rank)
        {
            int value = 0;
            for (int seen = counts[channel, 0]; seen <= rank; seen += counts[channel, value])
            {
                value++;
            }
            return (byte)value;
        }
    }

    /// <summary>Brightness and contrast, each -100 to 100; 0 and 0 change nothing. Alpha is kept.</summary>
    public sealed class BrightnessAndContrastAdjustment : BuiltInEffect
    {
        public enum PropertyNames
        {
            Brightness,
            Contrast,
        }

        public BrightnessAndContrastAdjustment() : base("Brightness / Contrast") { }

        protected override PropertyCollection OnCreatePropertyCollection() => new PropertyCollection(new Property[]
        {
            new Int32Property(PropertyNames.Brightness, 0, -100, 100),
            new Int32Property(PropertyNames.Contrast, 0, -100, 100),
        });

        protected override void Render(Surface dst, Surface src, Rectangle rect)
        {
            int brightness = GetInt(PropertyNames.Brightness), contrast = GetInt(PropertyNames.Contrast);
            // Contrast stretches (above 0) or squeezes (below 0) the channels around mid-grey;
            // brightness then shifts them by up to half the range.
            double slope = contrast > 0 ? 100 / (100 - (contrast * 0.995)) : (contrast + 100) / 100.0;
            int Adjust(byte channel) => (int)Math.Round(((channel - 127.5) * slope) + 127.5 + (brightness * 1.275));
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    ColorBgra c = src[x, y];
                    dst[x, y] = ColorBgra.FromBgraClamped(Adjust(c.B), Adjust(c.G), Adjust(c.R), c.A);
                }
            }
        }
    }
}
