/*
 * Draws meme-style text in the Impact font: one line along the top of the selection and one along
 * the bottom, each outlined and filled, with an optional soft drop shadow. OnSetRenderInfo copies
 * the nine properties into the Amount fields. When the shadow option is on, it also draws black,
 * offset copies of both text lines onto the shared transparent surface wrk. OnRender then runs
 * Render for each region of interest: it blurs wrk into dst and blends that shadow with the
 * source, or copies the source unchanged, and then strokes and fills both text paths clipped to
 * that region. Render reads the fields and wrk, so OnSetRenderInfo must run before any render
 * call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
namespace MemeMakerEffect
{
    #region PluginSupportInfo
    /// <summary>
    /// Supplies the plugin's metadata, read from attributes on this assembly.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get { return GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; }
        }

        public string Copyright
        {
            get { return GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description; }
        }

        public string DisplayName
        {
            get { return GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product; }
        }

        public Version Version
        {
            get { return GetType().Assembly.GetName().Version; }
        }

        public Uri WebsiteUri
        {
            get { return new Uri("https://ElvoZa.example/pdn"); }
        }
    }
    #endregion

    /// <summary>
    /// Links the effect to PluginSupportInfo so the host can show the metadata above.
    /// </summary>
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Meme Maker")]
    public class MemeMakerEffectPlugin : PropertyBasedEffect
    {
        public static string StaticName => "Meme Maker";

        /// <summary>
        /// Loads the embedded resource named MemeMaker.png, scoped to this type's namespace; each
        /// access creates a new Bitmap.
        /// </summary>
        public static Image StaticIcon => new Bitmap(typeof(MemeMakerEffectPlugin), "MemeMaker.png");

        public static string SubmenuName => SubmenuNames.Photo;

        /// <summary>
        /// The Configurable flag makes the host open a settings dialog before the effect is
        /// applied.
        /// </summary>
        public MemeMakerEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions() { Flags = EffectFlags.Configurable })
        {
        }

        /// <summary>
        /// Each member is the key for one property, and the members follow the order of the list
        /// built in OnCreatePropertyCollection.
        /// </summary>
        public enum PropertyNames
        {
            Amount1,
            Amount2,
            Amount3,
            Amount4,
            Amount5,
            Amount6,
            Amount7,
            Amount8,
            Amount9
        }

        #region Properties
        /// <summary>
        /// These defaults match the property defaults; OnSetRenderInfo overwrites all nine before
        /// any render.
        /// </summary>
        private string Amount1 = "";
        private int Amount2 = 36;
        private string Amount3 = "";
        private int Amount4 = 36;
        private bool Amount5 = true;
        private bool Amount6 = true;
        private bool Amount7 = false;
        private bool Amount8 = false;
        private bool Amount9 = false;

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            // The two strings are the top and bottom text, capped at 32767 characters. The two
            // integers are their sizes, from 10 to 255 with a default of 36. The five booleans are
            // all caps, centering, palette colors, swapped colors and shadow, in that order.
            List<Property> props = new List<Property>
            {
                new StringProperty(PropertyNames.Amount1, "", 32767),
                new Int32Property(PropertyNames.Amount2, 36, 10, 255),
                new StringProperty(PropertyNames.Amount3, "", 32767),
                new Int32Property(PropertyNames.Amount4, 36, 10, 255),
                new BooleanProperty(PropertyNames.Amount5, true),
                new BooleanProperty(PropertyNames.Amount6, true),
                new BooleanProperty(PropertyNames.Amount7, false),
                new BooleanProperty(PropertyNames.Amount8, false),
                new BooleanProperty(PropertyNames.Amount9, false)
            };


            return new PropertyCollection(props);
        }

        /// <summary>
        /// Both size sliders are labelled "Size" and are told apart only by their position under
        /// their text box. Each checkbox has an empty display name, so its description serves as
        /// its label.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Top Text");
            configUI.SetPropertyControlType(PropertyNames.Amount1, PropertyControlType.TextBox);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.ShowResetButton, true);

            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "Size");



            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, "Bottom Text");
            configUI.SetPropertyControlType(PropertyNames.Amount3, PropertyControlType.TextBox);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.ShowResetButton, true);

            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "Size");



            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.Description, "ALL CAPS");

            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.Description, "Centered");

            configUI.SetPropertyControlValue(PropertyNames.Amount7, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount7, ControlInfoPropertyNames.Description, "Use Primary/Secondary Colors");

            configUI.SetPropertyControlValue(PropertyNames.Amount8, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount8, ControlInfoPropertyNames.Description, "Swap Colors");

            configUI.SetPropertyControlValue(PropertyNames.Amount9, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount9, ControlInfoPropertyNames.Description, "Shadow");

            return configUI;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Meme Maker v5.2";
            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "Meme Maker v5.2\nCopyright ©2022 by ElvoZa\nAll rights reserved.";
            // Called after the title and help values are set.
            base.OnCustomizeConfigUIWindowProperties(props);
        }
        #endregion

        /// <summary>
        /// Surface for the shadow layer, created at source size on the first shadow render and
        /// reused after that. It is filled with transparent pixels on each OnSetRenderInfo before
        /// the shadow text is drawn.
        /// </summary>
        private Surface wrk;
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            Amount1 = token.GetProperty<StringProperty>(PropertyNames.Amount1).Value;
            Amount2 = token.GetProperty<Int32Property>(PropertyNames.Amount2).Value;
            Amount3 = token.GetProperty<StringProperty>(PropertyNames.Amount3).Value;
            Amount4 = token.GetProperty<Int32Property>(PropertyNames.Amount4).Value;
            Amount5 = token.GetProperty<BooleanProperty>(PropertyNames.Amount5).Value;
            Amount6 = token.GetProperty<BooleanProperty>(PropertyNames.Amount6).Value;
            Amount7 = token.GetProperty<BooleanProperty>(PropertyNames.Amount7).Value;
            Amount8 = token.GetProperty<BooleanProperty>(PropertyNames.Amount8).Value;
            Amount9 = token.GetProperty<BooleanProperty>(PropertyNames.Amount9).Value;

            if (Amount9)
            {
                // The text is laid out against the selection bounds, not the whole canvas.
                Rectangle rect = EnvironmentParameters.SelectionBounds;

                if (wrk == null)
                {
                    wrk = new Surface(srcArgs.Size);
                }

                wrk.Fill(ColorBgra.Transparent);
                using SolidBrush blackBrush = new SolidBrush(ColorBgra.Black.ToColor());
                int topSize = Amount2;
                // The shadow outline is one eighth of the point size, so 36 gives 4.5 pixels. This
                // is slightly wider than the size/9 pen Render uses for the visible text.
                float widthTop = topSize / 8.0f;
                int bottomSize = Amount4;
                float widthBottom = bottomSize / 8.0f;
                using Graphics g = new RenderArgs(wrk).Graphics;
                g.SetClip(new Rectangle(0, 0, wrk.Width, wrk.Height));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Set font
                using Font myFont = new Font("Impact", bottomSize);
                using FontFamily impact = new FontFamily("Impact");

                // Local Variables for Meme Maker
                string topText = Amount1;
                if (Amount5) topText = topText.ToUpper();
                string bottomText = Amount3;
                if (Amount5) bottomText = bottomText.ToUpper();
                SizeF size;
                // The measured height sets where the bottom line starts, so the text ends at the
                // selection's bottom edge.
                size = g.MeasureString(bottomText, myFont);

                // Store String Positions for Meme Maker
                int xpot = rect.Left;
                int ypot = rect.Top;
                // For example, a selection bottom of 600 and a measured height of 55 give a
                // baseline origin of 545.
                int ypobot = (int)(rect.Bottom - size.Height);

                using StringFormat sf = new StringFormat();

                if (Amount6)
                {
                    sf.Alignment = StringAlignment.Center;
                    // With centered alignment, the point passed to AddString becomes the
                    // horizontal centre of each line. For example, Left 100 and Width 400 give
                    // 300.
                    xpot = rect.Width / 2 + rect.Left;
                }
                using Pen drawingPen = new Pen(blackBrush, widthTop);
                drawingPen.LineJoin = LineJoin.Round;

                using Pen drawingPen2 = new Pen(blackBrush, widthBottom);
                drawingPen2.LineJoin = LineJoin.Round;
                GraphicsPath objpath = new GraphicsPath();


                // The em size converts points to pixels using the vertical DPI: at 96 DPI, 36
                // points gives 48. The origin moves right and down by the truncated stroke width,
                // 4 pixels for 36, which offsets the shadow from the text.
                objpath.AddString(
                    topText,
                    impact,
                    (int)FontStyle.Regular,
                    g.DpiY * topSize / 72.0f,
                    new Point(xpot + (int)widthTop, ypot + (int)widthTop),
                    sf);
                // Stroking and then filling in black gives one solid silhouette for the blur to
                // soften.
                g.DrawPath(drawingPen, objpath);
                g.FillPath(blackBrush, objpath);

                objpath.Dispose();
                // The path for the top line is disposed and a new one is built, so the bottom line
                // is not drawn on top of the top line's path.
                objpath = new GraphicsPath();
                objpath.AddString(
                    bottomText,
                    impact,
                    (int)FontStyle.Regular,
                    g.DpiY * bottomSize / 72.0f,
                    new Point(xpot + (int)widthBottom, ypobot + (int)widthBottom),
                    sf);
                g.DrawPath(drawingPen2, objpath);
                g.FillPath(blackBrush, objpath);
                objpath.Dispose();
            }
            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            // With no regions there is nothing to do.
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                // MAIN ALGORITHM FUNCTION

                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        /// <summary>
        /// Normal composition at full opacity, used to combine each source pixel with the dimmed
        /// shadow pixel.
        /// </summary>
        private BinaryPixelOp normalOp = LayerBlendModeUtil.CreateCompositionOp(LayerBlendMode.Normal, 255);

        /// <summary>
        /// Renders one region: the background (source alone, or source plus shadow), then the two
        /// text lines, all clipped to rect.
        /// </summary>
        private void Render(Surface dst, Surface src, Rectangle rect)
        {
            // Color changes
            ColorBgra pc = EnvironmentParameters.PrimaryColor;
            ColorBgra sc = EnvironmentParameters.SecondaryColor;
            using SolidBrush primaryBrush = new SolidBrush(pc.ToColor());
            using SolidBrush secondaryBrush = new SolidBrush(sc.ToColor());
            using SolidBrush blackBrush = new SolidBrush(ColorBgra.Black.ToColor());
            using SolidBrush whiteBrush = new SolidBrush(ColorBgra.White.ToColor());
            Rectangle selectionBounds = EnvironmentParameters.SelectionBounds;

            // Assign colors
            SolidBrush outlineBrush = Amount8 ? whiteBrush : blackBrush;
            SolidBrush fillBrush = Amount8 ? blackBrush : whiteBrush;
            if (Amount7)
            {
                outlineBrush = Amount8 ? secondaryBrush : primaryBrush;
                fillBrush = Amount8 ? primaryBrush : secondaryBrush;
            }

            if (Amount9)
            {
                // Apply shadow effect
                GaussianBlurEffect blurEffect = new GaussianBlurEffect();
                PropertyCollection blurProps = blurEffect.CreatePropertyCollection();
                PropertyBasedEffectConfigToken blurToken =
                    new PropertyBasedEffectConfigToken(blurProps);
                // The integer division sets the blur radius from the top size only: 36 gives 2,
                // and any size under 16 gives 0.
                blurToken.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, Amount2 / 16);
                // The blur reads the shadow surface wrk and writes into dst, covering only this
                // region.
                blurEffect.SetRenderInfo(blurToken, new RenderArgs(dst), new RenderArgs(wrk));
                blurEffect.Render(new Rectangle[1] { rect }, 0, 1);

                for (int y = rect.Top; y < rect.Bottom; ++y)
                {
                    // A cancel leaves this region partly composited.
                    if (IsCancelRequested) return;
                    for (int x = rect.Left; x < rect.Right; ++x)
                    {
                        ColorBgra shadow = dst[x, y];
                        // The shadow keeps 40% of its alpha, so 255 becomes 102.
                        shadow.A = (byte)(shadow.A * 0.4);
                        dst[x, y] = normalOp.Apply(src[x, y], shadow);
                    }
                }
            }
            else
            {
                // Without a shadow, the region starts as a plain copy of the source.
                dst.CopySurface(src, rect.Location, rect);
            }

            // Local Variables for Meme Maker

            string topText = Amount1;
            string bottomText = Amount3;
            int topSize = Amount2;
            int bottomSize = Amount4;
            // The visible outline is one ninth of the size, so 36 gives 4 pixels.
            float widthTop = topSize / 9.0f;
            float widthBottom = bottomSize / 9.0f;
            if (Amount5) topText = topText.ToUpper();
            if (Amount5) bottomText = bottomText.ToUpper();
            using Graphics g = new RenderArgs(dst).Graphics;
            // Clipping keeps each call inside its region. The paths are still laid out against the
            // whole selection, so the pieces drawn by separate calls line up.
            g.SetClip(rect);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Set font
            using Font myFont = new Font("Impact", bottomSize);
            using FontFamily impact = new FontFamily("Impact");

            SizeF size = g.MeasureString(bottomText, myFont);

            // Store String Positions for Meme Maker
            int xpot = selectionBounds.Left;
            int ypot = selectionBounds.Top;
            // Same placement as in OnSetRenderInfo, using the same Impact font measured at the
            // bottom size.
            int ypobot = (int)(selectionBounds.Bottom - size.Height);

            using StringFormat sf = new StringFormat();

            if (Amount6)
            {
                sf.Alignment = StringAlignment.Center;
                xpot = selectionBounds.Width / 2 + selectionBounds.Left;
            }


            // TOP TEXT DRAW CODE
            {
                using Pen drawingPen = new Pen(outlineBrush, widthTop);
                drawingPen.LineJoin = LineJoin.Round;

                using GraphicsPath objpath = new GraphicsPath();


                // Unlike the shadow pass, there is no stroke-width offset here, so the shadow
                // appears below and to the right of the text.
                objpath.AddString(
                        topText,
                        impact,
                        (int)FontStyle.Regular,
                        (g.DpiY * topSize) / 72.0f,
                        new Point(xpot, ypot),
                        sf);
                // The outline is drawn first and the fill second, so the fill covers the inner
                // half of the stroke and only the outer half shows as the border.
                g.DrawPath(drawingPen, objpath);
                g.FillPath(fillBrush, objpath);
            }
            // END TOP TEXT DRAW CODE


            // BOTTOM TEXT DRAW CODE
            {
                using Pen drawingPen = new Pen(outlineBrush, widthBottom);
                drawingPen.LineJoin = LineJoin.Round;

                using GraphicsPath objpath = new GraphicsPath();

                objpath.AddString(
                        bottomText,
                        impact,
                        (int)FontStyle.Regular,
                        (g.DpiY * bottomSize) / 72.0f,
                        new Point(xpot, ypobot),
                        sf);
                // The bottom line uses the same pen-then-fill order, with a pen width taken from
                // the bottom size.
                g.DrawPath(drawingPen, objpath);
                g.FillPath(fillBrush, objpath);
            }
            // END BOTTOM TEXT DRAW CODE
        }
    }
}
