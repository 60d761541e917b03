/*
 * Builds small test surfaces pixel by pixel and runs a named effect over them through the Host
 * calls. Make fills a new surface row by row from a caller's function, and Grey gives a colour
 * with equal blue, green and red. Render creates the effect by its menu name, hands it the
 * selection and the primary and secondary colours, then renders with "name=value" setting strings.
 * The assembly attribute turns off parallel runs, so tests run one at a time.
 */
using System;
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using PluginHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Small pictures made in the test, rendered through the example's own host calls.</summary>
    public static class Pictures
    {
        public static Surface Make(int width, int height, Func<int, int, ColorBgra> pixel)
        {
            Surface surface = new Surface(new Size(width, height));
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    surface[x, y] = pixel(x, y);
                }
            }
            return surface;
        }

        /// <summary>
        /// Grey(128) gives B=G=R=128 at alpha 255 unless an alpha is passed.
        /// </summary>
        public static ColorBgra Grey(byte value, byte alpha = 255) => ColorBgra.FromBgra(value, value, value, alpha);

        /// <summary>Runs the effect with that menu name over the selection (whole canvas when none).</summary>
        public static Surface Render(string effectName, Surface source, Rectangle[] selection, params string[] settings) =>
            Render(effectName, source, selection, ColorBgra.Black, ColorBgra.White, settings);

        public static Surface Render(string effectName, Surface source, Rectangle[] selection, ColorBgra primary, ColorBgra secondary, params string[] settings)
        {
            // The using block disposes the effect once rendering returns, even when Host.Render
            // throws.
            using (PropertyBasedEffect effect = Host.CreateEffect(effectName))
            {
                // A null selection is turned into an empty array before it reaches the host.
                Host.SetEnvironment(effect, source, selection ?? new Rectangle[0], primary, secondary);
                return Host.Render(effect, source, settings);
            }
        }
    }
}
