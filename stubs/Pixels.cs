// Stand-in for the host program's plug-in API (PaintDotNet): pixels, surfaces, regions and pixel
// operations, written from what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PaintDotNet
{
    /// <summary>A 32-bit pixel, stored as B, G, R, A bytes (little-endian 0xAARRGGBB).</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ColorBgra
    {
        [FieldOffset(0)] public byte B;
        [FieldOffset(1)] public byte G;
        [FieldOffset(2)] public byte R;
        [FieldOffset(3)] public byte A;
        [FieldOffset(0)] public uint Bgra;

        public static ColorBgra FromBgra(byte b, byte g, byte r, byte a)
        {
            return new ColorBgra { B = b, G = g, R = r, A = a };
        }

        public static ColorBgra FromBgraClamped(int b, int g, int r, int a)
        {
            return FromBgra(ClampToByte(b), ClampToByte(g), ClampToByte(r), ClampToByte(a));
        }

        public static ColorBgra FromBgraClamped(float b, float g, float r, float a)
        {
            return FromBgraClamped((int)b, (int)g, (int)r, (int)a);
        }

        private static byte ClampToByte(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

        /// <summary>0xRRGGBB, alpha left out.</summary>
        public static int ToOpaqueInt32(ColorBgra color) => (int)(color.Bgra & 0xffffff);

        public static ColorBgra FromOpaqueInt32(int color) => new ColorBgra { Bgra = (uint)color | 0xff000000 };

        /// <summary>Straight mix of every channel: fraction 0 gives from, 1 gives to.</summary>
        public static ColorBgra Lerp(ColorBgra from, ColorBgra to, double fraction)
        {
            byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * fraction);
            return FromBgra(Mix(from.B, to.B), Mix(from.G, to.G), Mix(from.R, to.R), Mix(from.A, to.A));
        }

        public ColorBgra NewAlpha(byte alpha) => FromBgra(B, G, R, alpha);

        public Color ToColor() => Color.FromArgb(A, R, G, B);

        public static ColorBgra FromColor(Color color) => FromBgra(color.B, color.G, color.R, color.A);

        public static ColorBgra Transparent => FromColor(Color.Transparent);
        public static ColorBgra White => FromColor(Color.White);
        public static ColorBgra Black => FromColor(Color.Black);
        public static ColorBgra Red => FromColor(Color.Red);
        public static ColorBgra Green => FromColor(Color.Green);
        public static ColorBgra Blue => FromColor(Color.Blue);
        public static ColorBgra Cyan => FromColor(Color.Cyan);
        public static ColorBgra Magenta => FromColor(Color.Magenta);
        public static ColorBgra Yellow => FromColor(Color.Yellow);

        public override string ToString() => $"B={B} G={G} R={R} A={A}";
    }

    /// <summary>A block of unmanaged memory.</summary>
    public unsafe sealed class MemoryBlock
    {
        internal MemoryBlock(void* pointer) { VoidStar = pointer; }

        public void* VoidStar { get; }
    }

    /// <summary>A picture in unmanaged memory, rows of ColorBgra one after another.</summary>
    public unsafe sealed class Surface : IDisposable
    {
        private IntPtr memory;

        public Surface(Size size)
        {
            Size = size;
            Stride = size.Width * sizeof(ColorBgra);
            memory = Marshal.AllocHGlobal(Math.Max(1, Stride * size.Height));
            BufferUtil.Clear((void*)memory, (ulong)(Stride * size.Height));
            Scan0 = new MemoryBlock((void*)memory);
        }

        public int Width => Size.Width;
        public int Height => Size.Height;
        public Size Size { get; }
        public Rectangle Bounds => new Rectangle(Point.Empty, Size);
        public int Stride { get; }
        public MemoryBlock Scan0 { get; }

        public ColorBgra* GetPointPointerUnchecked(int x, int y) => (ColorBgra*)((byte*)memory + (y * Stride)) + x;

        public ColorBgra GetPointUnchecked(int x, int y) => *GetPointPointerUnchecked(x, y);

        public ColorBgra this[int x, int y]
        {
            get { CheckPoint(x, y); return *GetPointPointerUnchecked(x, y); }
            set { CheckPoint(x, y); *GetPointPointerUnchecked(x, y) = value; }
        }

        private void CheckPoint(int x, int y)
        {
            if (!Bounds.Contains(x, y))
            {
                throw new ArgumentOutOfRangeException("(x, y)", $"({x}, {y}) is outside the {Width}x{Height} surface");
            }
        }

        public void Fill(ColorBgra color) => Fill(Bounds, color);

        public void Fill(PdnRegion region, ColorBgra color)
        {
            foreach (Rectangle rect in region.GetRegionScansInt())
            {
                Fill(rect, color);
            }
        }

        private void Fill(Rectangle rect, ColorBgra color)
        {
            rect.Intersect(Bounds);
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                ColorBgra* ptr = GetPointPointerUnchecked(rect.Left, y);
                for (int x = 0; x < rect.Width; x++)
                {
                    ptr[x] = color;
                }
            }
        }

        /// <summary>Copies the part sourceRoi of source to this surface, its top-left at dstOffset.</summary>
        public void CopySurface(Surface source, Point dstOffset, Rectangle sourceRoi)
        {
            sourceRoi.Intersect(source.Bounds);
            for (int y = 0; y < sourceRoi.Height; y++)
            {
                for (int x = 0; x < sourceRoi.Width; x++)
                {
                    this[dstOffset.X + x, dstOffset.Y + y] = source.GetPointUnchecked(sourceRoi.X + x, sourceRoi.Y + y);
                }
            }
        }

        public static Surface CopyFromBitmap(Bitmap bitmap)
        {
            Surface surface = new Surface(bitmap.Size);
            BitmapData data = bitmap.LockBits(surface.Bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < surface.Height; y++)
            {
                Buffer.MemoryCopy((byte*)data.Scan0 + (y * data.Stride), surface.GetPointPointerUnchecked(0, y), surface.Stride, surface.Stride);
            }
            bitmap.UnlockBits(data);
            return surface;
        }

        /// <summary>
        /// Bilinear sample with pixel centres at whole coordinates; transparent outside the
        /// surface.
        /// </summary>
        public ColorBgra GetBilinearSample(float x, float y)
        {
            if (!(x >= 0 && y >= 0 && x <= Width - 1 && y <= Height - 1))
            {
                return ColorBgra.Transparent;
            }
            return GetBilinearSampleClamped(x, y);
        }

        /// <summary>Bilinear sample; points outside the surface take its nearest edge.</summary>
        public ColorBgra GetBilinearSampleClamped(float x, float y)
        {
            x = Math.Max(0, Math.Min(Width - 1, x));
            y = Math.Max(0, Math.Min(Height - 1, y));
            int x0 = (int)x, y0 = (int)y;
            int x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
            float fx = x - x0, fy = y - y0;
            return WeightedMix(new[] { this[x0, y0], this[x1, y0], this[x0, y1], this[x1, y1] },
                new[] { (1 - fx) * (1 - fy), fx * (1 - fy), (1 - fx) * fy, fx * fy });
        }

        /// <summary>
        /// Mixes colours by their weights; each colour counts by its alpha too, so a transparent
        /// pixel lends no colour.
        /// </summary>
        internal static ColorBgra WeightedMix(IList<ColorBgra> colors, IList<float> weights)
        {
            double a = 0, b = 0, g = 0, r = 0, total = 0;
            for (int i = 0; i < colors.Count; i++)
            {
                double w = weights[i] * colors[i].A;
                total += weights[i];
                a += w;
                b += w * colors[i].B;
                g += w * colors[i].G;
                r += w * colors[i].R;
            }
            if (a == 0)
            {
                return ColorBgra.Transparent;
            }
            return ColorBgra.FromBgraClamped((int)Math.Round(b / a), (int)Math.Round(g / a), (int)Math.Round(r / a), (int)Math.Round(a / total));
        }

        public void Dispose()
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
            }
        }
    }

    public static unsafe class BufferUtil
    {
        public static void Clear(void* dst, ulong length)
        {
            for (ulong i = 0; i < length; i++)
            {
                ((byte*)dst)[i] = 0;
            }
        }
    }

    /// <summary>What an effect renders into and reads from.</summary>
    public sealed class RenderArgs
    {
        private Graphics graphics;

        public RenderArgs(Surface surface) { Surface = surface; }

        public Surface Surface { get; }
        public Size Size => Surface.Size;

        /// <summary>GDI+ drawing straight into the surface's memory.</summary>
        public unsafe Graphics Graphics
        {
            get
            {
                if (graphics == null)
                {
                    Bitmap bitmap = new Bitmap(Surface.Width, Surface.Height, Surface.Stride, PixelFormat.Format32bppPArgb, (IntPtr)Surface.Scan0.VoidStar);
                    graphics = Graphics.FromImage(bitmap);
                }
                return graphics;
            }
        }
    }

    /// <summary>An area of the canvas, such as the selection.</summary>
    public sealed class PdnRegion
    {
        private readonly Region region = new Region(Rectangle.Empty);

        public PdnRegion(IEnumerable<Rectangle> rectangles)
        {
            foreach (Rectangle rect in rectangles)
            {
                region.Union(rect);
            }
        }

        /// <summary>The area as rectangles that don't overlap, top to bottom.</summary>
        public RectangleF[] GetRegionScans()
        {
            using (Matrix identity = new Matrix())
            {
                return region.GetRegionScans(identity);
            }
        }

        public Rectangle[] GetRegionScansInt() => Array.ConvertAll(GetRegionScans(), Rectangle.Truncate);

        public bool IsVisible(int x, int y) => region.IsVisible(x, y);
    }

    /// <summary>Hue 0-360, saturation and value 0-100.</summary>
    public struct HsvColor
    {
        public int Hue;
        public int Saturation;
        public int Value;

        public HsvColor(int hue, int saturation, int value)
        {
            Hue = hue;
            Saturation = saturation;
            Value = value;
        }

        public static HsvColor FromColor(Color color)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));
            double delta = max - min, hue = 0;
            if (delta > 0)
            {
                hue = max == color.R ? (color.G - color.B) / delta
                    : max == color.G ? 2 + (color.B - color.R) / delta
                    : 4 + (color.R - color.G) / delta;
                hue = (hue * 60 + 360) % 360;
            }
            return new HsvColor((int)Math.Round(hue) % 360, max == 0 ? 0 : (int)Math.Round(100 * delta / max), (int)Math.Round(100.0 * max / 255));
        }

        public Color ToColor()
        {
            double v = Value * 255 / 100.0, s = Saturation / 100.0, h = (Hue % 360 + 360) % 360 / 60.0;
            double c = v * s, x = c * (1 - Math.Abs(h % 2 - 1)), m = v - c;
            double[] rgb = h < 1 ? new[] { c, x, 0 } : h < 2 ? new[] { x, c, 0 } : h < 3 ? new[] { 0, c, x }
                : h < 4 ? new[] { 0, x, c } : h < 5 ? new[] { x, 0, c } : new[] { c, 0, x };
            return Color.FromArgb((int)Math.Round(rgb[0] + m), (int)Math.Round(rgb[1] + m), (int)Math.Round(rgb[2] + m));
        }
    }

    public abstract class BinaryPixelOp
    {
        public abstract ColorBgra Apply(ColorBgra lhs, ColorBgra rhs);
    }

    public abstract class UnaryPixelOp
    {
        public abstract ColorBgra Apply(ColorBgra color);
    }

    /// <summary>
    /// A layer blend mode: rhs is laid over lhs, each colour channel mixed by BlendChannel where
    /// both are present, then composited by their alphas.
    /// </summary>
    public abstract class UserBlendOp : BinaryPixelOp
    {
        internal int Opacity = 255;

        protected abstract int BlendChannel(int lhs, int rhs);

        public override ColorBgra Apply(ColorBgra lhs, ColorBgra rhs)
        {
            int topA = rhs.A * Opacity / 255, bottomA = lhs.A;
            int outA = topA + bottomA * (255 - topA) / 255;
            if (outA == 0)
            {
                return ColorBgra.Transparent;
            }
            int Channel(int bottom, int top) =>
                (top * topA * (255 - bottomA) + bottom * bottomA * (255 - topA) + BlendChannel(bottom, top) * topA * bottomA) / (255 * outA);
            return ColorBgra.FromBgraClamped(Channel(lhs.B, rhs.B), Channel(lhs.G, rhs.G), Channel(lhs.R, rhs.R), outA);
        }
    }

    public static class UserBlendOps
    {
        public sealed class NormalBlendOp : UserBlendOp
        {
            protected override int BlendChannel(int lhs, int rhs) => rhs;
        }

        public sealed class OverlayBlendOp : UserBlendOp
        {
            protected override int BlendChannel(int lhs, int rhs) =>
                lhs < 128 ? 2 * lhs * rhs / 255 : 255 - (2 * (255 - lhs) * (255 - rhs) / 255);
        }

        public static UserBlendOp CreateDefaultBlendOp() => new NormalBlendOp();
    }

    public enum LayerBlendMode
    {
        Normal,
    }

    public static class LayerBlendModeUtil
    {
        public static BinaryPixelOp CreateCompositionOp(LayerBlendMode mode, int opacity)
        {
            // The mode argument is ignored and a Normal op with the given opacity always comes
            // back, unlike Paint.NET, which picks the op for the blend mode; the enum here has
            // only Normal.
            return new UserBlendOps.NormalBlendOp { Opacity = opacity };
        }
    }
}

namespace PaintDotNet.UnaryPixelOps
{
    /// <summary>Grey of the same brightness (luma), alpha kept.</summary>
    public sealed class Desaturate : UnaryPixelOp
    {
        public override ColorBgra Apply(ColorBgra color)
        {
            byte grey = (byte)((color.R * 299 + color.G * 587 + color.B * 114 + 500) / 1000);
            return ColorBgra.FromBgra(grey, grey, grey, color.A);
        }
    }
}
