/*
 * Blurs only the rim of the current selection. Each region of interest is first run through a
 * radius-1 Gaussian blur from source into destination. Every pixel whose four orthogonal
 * neighbours all lie inside the selection then gets its source pixel copied back. Pixels with at
 * least one left, right, up or down neighbour outside the selection keep the blurred value, so the
 * softening follows the selection outline.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Resources;
using System.Windows.Forms;

namespace SelectionTools
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Blur Selection Edge")]
    public class BlurSelectionEdgeEffectPlugin : PropertyBasedEffect
    {
        public static string StaticName
        {
            get
            {
                return "Blur Selection Edge";
            }
        }
        public static Image StaticIcon
        {
            get
            {
                return new Bitmap(typeof(BlurSelectionEdgeEffectPlugin), "BlurSelectionEdge.png");
            }
        }
        /// <summary>
        /// No properties are defined and the effect is not flagged Configurable, so it runs without
        /// a settings dialog.
        /// </summary>
        public BlurSelectionEdgeEffectPlugin() : base(StaticName, StaticIcon, "Selection", new EffectOptions { Flags = EffectFlags.SupportsForegroundBackground })
        {            
        }
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            return new PropertyCollection(new List<Property>());
        }
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0)
            {
                return;
            }
            for (int i = startIndex; i < startIndex + length; i++)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }
        unsafe void Render(Surface dst, Surface src, Rectangle rect)
        {
            PdnRegion selectionRegion = EnvironmentParameters.GetSelectionAsPdnRegion();
            // A fresh blur effect and token are built for every rectangle; the blur writes the
            // whole rect into dst first, so the loop below only has to undo it for interior
            // pixels.
            GaussianBlurEffect blurEffect = new GaussianBlurEffect();
            PropertyBasedEffectConfigToken blurEffectToken = new PropertyBasedEffectConfigToken(blurEffect.CreatePropertyCollection());
            blurEffectToken.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, 1);
            blurEffect.SetRenderInfo(blurEffectToken, new RenderArgs(dst), new RenderArgs(src));
            blurEffect.Render(new Rectangle[] { rect }, 0, 1);
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    // Cancellation returns at once, so the rest of rect keeps its blurred value.
                    if (IsCancelRequested)
                    {
                        return;
                    }
                    // Example: if the selection starts at x = 10, the pixel at x = 10 fails
                    // because (9, y) is outside, so it stays blurred; at x = 11 all four
                    // neighbours are inside, so the source pixel is restored.
                    if (selectionRegion.IsVisible(x - 1, y) && selectionRegion.IsVisible(x, y - 1) && selectionRegion.IsVisible(x + 1, y) && selectionRegion.IsVisible(x, y + 1))
                    {
                        *dstPtr = *srcPtr;
                    }
                    // Both pointers advance together so they always address the same x in src and
                    // dst.
                    ++srcPtr;
                    ++dstPtr;
                }
            }
        }
    }
}
