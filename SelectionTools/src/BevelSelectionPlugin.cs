/*
 * Paint.NET effect that gives the current selection a bevelled, lit edge. OnSetRenderInfo builds a
 * private scratch surface the size of the canvas. PreRenderSelection, RenderHighlights and
 * PostRenderSelection turn it into a mask that marks pixels near the selection edge as highlight
 * or shadow. BlurColorAndBlendOp then blurs that mask with a triangular kernel, maps it onto the
 * chosen highlight and shadow colours, and blends the result over the source in OnRender. The mask
 * is rebuilt only when the depth or the lighting direction changes. The rest of the class builds
 * the options UI and shows a help dialog whose RTF text is stored gzip-compressed in an embedded
 * resource.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;

namespace SelectionTools
{
    [PluginSupportInfo(typeof(PluginSupportInfo),
        DisplayName = "Bevel Selection",
        Copyright = "Make your selection 3D")]
    public partial class BevelSelectionPlugin : PropertyBasedEffect
    {
        /// <summary>
        /// Get plugin name
        /// </summary>
        public static string StaticName
        {
            get
            {
                return "Bevel Selection";
            }
        }

        /// <summary>
        /// Get the plugin icon, sized for the current UI scale
        /// </summary>
        public static Image StaticIcon
        {
            get
            {
                // Any scale above 1.0 uses the 32-pixel bitmap; both images are loaded from
                // manifest resources located relative to this type's namespace.
                if (UIScaleFactor.Current.Scale > 1.0)
                {
                    return new Bitmap(typeof(BevelSelectionPlugin), "BevelSelection32.png");
                }
                else
                {
                    return new Bitmap(typeof(BevelSelectionPlugin), "BevelSelection.png");
                }
            }
        }

        /// <summary>
        /// Starts at 0, below the property minimum of 1, so the first OnSetRenderInfo call always
        /// sees a change and builds the scratch mask.
        /// </summary>
        private int bevelWidth;
        private bool alternateDirection;
        /// <summary>
        /// The colour, strength and keep fields are overwritten from the token on every
        /// OnSetRenderInfo call; these initial values only matter before that.
        /// </summary>
        private ColorBgra highlightColor = ColorBgra.White;
        private ColorBgra shadowColor = ColorBgra.Black;
        private double strengthAdjustment;
        private bool keepOriginal = true;
        private bool keepOriginalAlpha = true;

        /// <summary>
        /// Mask surface. Alpha bit 0 marks a selected pixel, bit 1 marks a pixel whose scan found
        /// no unselected neighbour, and bit 7 marks the bevel band. G is 255 on highlight pixels
        /// and 0 on shadow pixels. After PostRenderSelection only alpha 255 or 0 remains inside the
        /// selection.
        /// </summary>
        private Surface scratch;
        private RenderArgs scratchArgs;
        /// <summary>
        /// Selection scans are read once, on the first OnSetRenderInfo call, and reused for every
        /// later rebuild of the mask.
        /// </summary>
        private Rectangle[] rois;

        /// <summary>
        /// Replaced on every OnSetRenderInfo call, so it always carries the current radius and
        /// colours.
        /// </summary>
        private BlurColorAndBlendOp blurOp;

        /// <summary>
        /// The mark values ORed into the scratch mask. Highlight sets B, G and R to 255 with alpha
        /// 128, shadow sets alpha 128 only, and transparent adds nothing.
        /// </summary>
        readonly ColorBgra scratchTransparentColor;
        readonly ColorBgra scratchHighlightColor;
        readonly ColorBgra scratchShadowColor;
        public BevelSelectionPlugin()
            : base(StaticName, StaticIcon, "Selection", new EffectOptions { Flags = EffectFlags.Configurable })
        {
            scratchTransparentColor = ColorBgra.FromBgra(0, 0, 0, 0);
            scratchHighlightColor = ColorBgra.FromBgra(255, 255, 255, 128);
            scratchShadowColor = ColorBgra.FromBgra(0, 0, 0, 128);
        }

        public enum PropertyNames
        {
            BevelWidth,
            Direction,
            HighlightColor,
            ShadowColor,
            Strength,
            KeepImage,
            KeepAlpha,
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();

            // Depth in pixels, from 1 to 50 with a default of 5. It is both the scan distance of
            // the edge search and the blur radius.
            props.Add(new Int32Property(PropertyNames.BevelWidth, 5, 1, 50));
            // Colours are stored as opaque 24-bit integers in the range 0 to 0xffffff and turned
            // back into ColorBgra with FromOpaqueInt32 in OnSetRenderInfo.
            props.Add(new Int32Property(PropertyNames.HighlightColor, ColorBgra.ToOpaqueInt32(ColorBgra.White), 0, 0xffffff));
            props.Add(new Int32Property(PropertyNames.ShadowColor, ColorBgra.ToOpaqueInt32(ColorBgra.Black), 0, 0xffffff));
            // Strength scales the final alpha of the bevel: 0 gives no effect and 1 gives full
            // coverage.
            props.Add(new DoubleProperty(PropertyNames.Strength, 0.5d, 0, 1.0d));
            props.Add(new BooleanProperty(PropertyNames.Direction, false));

            props.Add(new BooleanProperty(PropertyNames.KeepImage, true));
            props.Add(new BooleanProperty(PropertyNames.KeepAlpha, true));

            List<PropertyCollectionRule> propRules = new List<PropertyCollectionRule>();
            // Ties the read-only state of KeepAlpha to the value of KeepImage.
            propRules.Add(new ReadOnlyBoundToBooleanRule("KeepAlpha", "KeepImage", false));

            return new PropertyCollection(props, propRules);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = PropertyBasedEffect.CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.BevelWidth, ControlInfoPropertyNames.DisplayName, "Depth");
            configUI.SetPropertyControlValue(PropertyNames.Direction, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Direction, ControlInfoPropertyNames.Description, "Use alternate lighting direction");
            configUI.SetPropertyControlValue(PropertyNames.HighlightColor, ControlInfoPropertyNames.DisplayName, "Highlight color");
            configUI.SetPropertyControlType(PropertyNames.HighlightColor, PropertyControlType.ColorWheel);
            configUI.SetPropertyControlValue(PropertyNames.HighlightColor, ControlInfoPropertyNames.ShowHexColorName, false);
            configUI.SetPropertyControlValue(PropertyNames.ShadowColor, ControlInfoPropertyNames.DisplayName, "Shadow color");
            configUI.SetPropertyControlType(PropertyNames.ShadowColor, PropertyControlType.ColorWheel);
            configUI.SetPropertyControlValue(PropertyNames.ShadowColor, ControlInfoPropertyNames.ShowHexColorName, false);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.DisplayName, "Strength");
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.SliderLargeChange, 0.25d);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.SliderSmallChange, 0.05d);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.UpDownIncrement, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.SuggestedColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black });

            configUI.SetPropertyControlValue(PropertyNames.KeepImage, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.KeepImage, ControlInfoPropertyNames.Description, "Keep original image");
            configUI.SetPropertyControlValue(PropertyNames.KeepAlpha, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.KeepAlpha, ControlInfoPropertyNames.Description, "Keep original alpha");

            // A selection made of exactly one scan equal to the canvas bounds means everything is
            // selected. In that case the depth control gets a note that the effect follows the
            // selection outline.
            RectangleF[] scans = EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScans();
            if (scans.Length == 1 && scans[0] == EnvironmentParameters.SourceSurface.Bounds)
            {
                configUI.SetPropertyControlValue(PropertyNames.BevelWidth, ControlInfoPropertyNames.Description, "Note: This effect is designed to work with selections.\nSelect the area you wish to modify before running this\neffect. The change follows along the \"marching ants\"\nselection.\nWarning: Entire canvas selected.");
            }
            else
            {
                configUI.SetPropertyControlValue(PropertyNames.BevelWidth, ControlInfoPropertyNames.Description, string.Empty);
            }

            return configUI;
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            // The scratch surface is created once, at the destination size, and then reused for
            // every later call.
            if (scratch == null)
            {
                scratch = new Surface(dstArgs.Size);

                if (scratchArgs == null)
                {
                    scratchArgs = new RenderArgs(scratch);
                }
            }

            if (rois == null)
            {
                rois = this.EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansInt();
            }

            int newWidth = newToken.GetProperty<Int32Property>(PropertyNames.BevelWidth).Value;
            bool newDirection = newToken.GetProperty<BooleanProperty>(PropertyNames.Direction).Value;
            // Only depth and direction change the mask. Colours, strength and the keep options
            // only change how the mask is blended, so changing them skips the costly edge scan.
            // For example, moving the strength slider from 0.5 to 0.6 rebuilds the blur op but
            // leaves the scratch mask unchanged.
            if (this.bevelWidth != newWidth || this.alternateDirection != newDirection)
            {
                bevelWidth = newWidth;
                alternateDirection = newDirection;
                // Clearing comes first because the passes OR their marks into existing pixels, so
                // marks left from an earlier depth would survive.
                this.scratch.Fill(ColorBgra.FromBgra(0, 0, 0, 0));
                PreRenderSelection();
                RenderHighlights();
                PostRenderSelection();
            }

            highlightColor = ColorBgra.FromOpaqueInt32(newToken.GetProperty<Int32Property>(PropertyNames.HighlightColor).Value);
            shadowColor = ColorBgra.FromOpaqueInt32(newToken.GetProperty<Int32Property>(PropertyNames.ShadowColor).Value);
            strengthAdjustment = newToken.GetProperty<DoubleProperty>(PropertyNames.Strength).Value;
            keepOriginal = newToken.GetProperty<BooleanProperty>(PropertyNames.KeepImage).Value;
            keepOriginalAlpha = newToken.GetProperty<BooleanProperty>(PropertyNames.KeepAlpha).Value;

            // A new op is built after the fields above are refreshed. CalculateBlurWeightTotal
            // adds into waSum, so each instance computes its total exactly once.
            blurOp = new BlurColorAndBlendOp(bevelWidth, highlightColor, shadowColor);
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

        private unsafe void PreRenderSelection()
        {
            // Writing this value leaves a pixel with B, G and R at 0 and alpha 1, so alpha bit 0
            // alone flags that the pixel lies inside the selection.
            uint editMask = ColorBgra.FromBgra(0, 0, 0, 1).Bgra;
            for (int i = 0; i < rois.Length; i++)
            {
                Rectangle rect = rois[i];
                int width = rect.Width;
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    ColorBgra* ptr = scratch.GetPointPointerUnchecked(rect.Left, y);
                    for (int x = 0; x < width; x++)
                    {
                        ptr->Bgra = editMask;
                        ptr++;
                    }
                }
            }
        }

        private unsafe void PostRenderSelection()
        {
            // remove any extra edit data from pixels out of scope
            // from previous runs
            for (int i = 0; i < rois.Length; i++)
            {
                Rectangle rect = rois[i];
                int width = rect.Width;
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    ColorBgra* ptr = scratch.GetPointPointerUnchecked(rect.Left, y);
                    for (int x = 0; x < width; x++)
                    {
                        // Collapses the marks to a plain mask. Alpha 129 or 131 (selected and in
                        // the band) becomes 255, while 1 or 3 (selected, no mark) becomes 0.
                        // Pixels outside the selection are never visited and stay 0.
                        ptr->A = ((ptr->A & 128) != 0) ? (byte)255 : (byte)0;
                        ptr++;
                    }
                }
            }
        }

        /// <summary>
        /// Exactly one pass runs over every selection rectangle. The direction only decides which
        /// corner of the search window turns the result into shadow.
        /// </summary>
        private void RenderHighlights()
        {
            // default to left pass, do right pass if we are alternating
            if (alternateDirection)
            {
                for (int i = 0; i < rois.Length; i++)
                {
                    RenderHighlightsRight(rois[i]);
                }
            }
            else
            {
                for (int i = 0; i < rois.Length; i++)
                {
                    RenderHighlightsLeft(rois[i]);
                }
            }
        }

        /// <summary>
        /// For each selected pixel, searches a square window of depth pixels around it for pixels
        /// without the selection bit. An unselected pixel found at or above the current row, or
        /// below and to the left, gives highlight. One found below and to the right gives shadow
        /// and ends the search. Rows at or above the top image edge and columns at or left of the
        /// left edge count as lit. The bottom and right edges count as shadow.
        /// </summary>
        private unsafe void RenderHighlightsLeft(Rectangle rect)
        {
            // bevel calculation bleeds into out of scope parts of the selection
            int startX = rect.Left;
            int startY = rect.Top;
            int endX = rect.Right;
            int endY = rect.Bottom;
            int width = bevelWidth;

            byte* scanPtr = (byte*)scratch.Scan0.VoidStar;

            // Iterate each row in this roi
            for (int y = startY; y < endY; y++)
            {
                // The row pointer writes marks into the same surface that the window reads
                // selection bits from. Only the upper bits are added, so bit 0 stays readable for
                // later pixels.
                ColorBgra* ptr = scratch.GetPointPointerUnchecked(startX, y);
                // Holds whether the previous pixel in this row found nothing, which lets the
                // horizontal scan shrink to one column.
                bool lastIsBlack = false;

                // Iterate each x value in this roi
                for (int x = startX; x < endX; x++)
                {
                    bool isBlack = true;
                    ColorBgra color = scratchTransparentColor;

                    // Vertical passes, alternate directions to make "better" corners
                    int ystart = -width;
                    if (y > 0 && ((scratch.GetPointPointerUnchecked(x, y - 1))->A & 0x02) > 0)
                    {
                        ystart = width;
                    }
                    for (int ykernel = ystart; ykernel <= width; ykernel++)
                    {
                        int cy = y + ykernel;
                        // Subtracting cy sets cy to zero, so after ykernel++ the scan resumes at
                        // row 1. For example, y = 2, width 5: ykernel -5 gives cy -3, ykernel
                        // becomes -2, and the next pass reaches cy 1.
                        if (cy <= 0)
                        {
                            ykernel -= cy;
                            color = scratchHighlightColor;
                            isBlack = false;
                            continue;
                        }
                        // Rows past the bottom edge count as shadow. The vertical scan stops, but
                        // an earlier shadow result found inside the image is kept.
                        if (cy >= scratch.Height)
                        {
                            color = scratchShadowColor;
                            break; // no more transparent pixels, break
                        }

                        // Horizontal passes, alternate directions to make "better" corners
                        int xstart = -width;
                        if (lastIsBlack)
                        {
                            xstart = width;
                        }
                        // Row base for cy, computed from Stride because rows can be padded beyond
                        // Width pixels.
                        ColorBgra* scanX = (ColorBgra*)(scanPtr + (cy * scratch.Stride));
                        for (int xkernel = xstart; xkernel <= width; xkernel++)
                        {
                            int cx = x + xkernel;
                            // The same jump as the vertical case: xkernel -= cx makes the next
                            // step land on column 1, and the left edge counts as lit.
                            if (cx <= 0)
                            {
                                xkernel -= cx;
                                color = scratchHighlightColor;
                                isBlack = false;
                            }
                            else if (cx >= scratch.Width)
                            {
                                color = scratchShadowColor;
                                break; // no more transparent pixels, break
                            }
                            else if ((scanX[cx].A & 0x01) == 0)
                            {
                                isBlack = false;
                                // Found a transparent pixel, color this based on direction
                                color = scratchHighlightColor;
                                if (ykernel > 0)
                                {
                                    if (xkernel > 0)
                                    {
                                        // Trend transparency towards shadow outside the selection
                                        color = scratchShadowColor;
                                        ykernel = width;
                                        break;
                                    }
                                    xkernel = 0;
                                }
                                else
                                {
                                    ykernel = 0;
                                    break;
                                }
                            }
                        }
                    }

                    // Bit 1 passes the "nothing found" result to the next row through the surface,
                    // while lastIsBlack carries it to the next pixel in this row.
                    lastIsBlack = isBlack;
                    if (isBlack)
                    {
                        color.A |= 2;
                    }

                    // ORing keeps the selection bit. A highlight on a selected pixel gives alpha
                    // 129 with G 255, and a shadow gives alpha 129 with G 0.
                    ptr->Bgra |= color.Bgra;

                    ptr++;
                }
            }
        }

        /// <summary>
        /// Mirror of RenderHighlightsLeft. Each row is walked from right to left, the horizontal
        /// window is scanned from +width down to -width, and the right image edge counts as lit. An
        /// unselected pixel below and to the left gives shadow.
        /// </summary>
        private unsafe void RenderHighlightsRight(Rectangle rect)
        {
            // bevel calculation bleeds into out of scope parts of the selection
            int startX = rect.Left;
            int startY = rect.Top;
            int endX = rect.Right;
            int endY = rect.Bottom;
            int width = bevelWidth;

            byte* scanPtr = (byte*)scratch.Scan0.VoidStar;

            // Iterate each row in this roi
            for (int y = startY; y < endY; y++)
            {
                // Starts at the last column of the rectangle and steps backwards with ptr--,
                // matching the x loop.
                ColorBgra* ptr = scratch.GetPointPointerUnchecked(endX - 1, y);
                bool lastIsBlack = false;

                // Iterate each x value in this roi
                for (int x = endX - 1; x >= startX; x--)
                {
                    bool isBlack = true;
                    ColorBgra color = scratchTransparentColor;

                    // Vertical passes, alternate directions to make "better" corners
                    int ystart = -width;
                    if (y > 0 && ((scratch.GetPointPointerUnchecked(x, y - 1))->A & 0x02) > 0)
                    {
                        ystart = width;
                    }
                    for (int ykernel = ystart; ykernel <= width; ykernel++)
                    {
                        int cy = y + ykernel;
                        if (cy <= 0)
                        {
                            ykernel -= cy;
                            color = scratchHighlightColor;
                            isBlack = false;
                            continue;
                        }
                        if (cy >= scratch.Height)
                        {
                            color = scratchShadowColor;
                            break; // no more transparent pixels, break
                        }

                        // Horizontal passes, alternate directions to make "better" corners
                        int xstart = width;
                        // Moving leftwards, the column entering the window is at -width, so a
                        // previous empty result narrows the scan to that single column.
                        if (lastIsBlack)
                        {
                            xstart = -width;
                        }
                        ColorBgra* scanX = (ColorBgra*)(scanPtr + (cy * scratch.Stride));
                        for (int xkernel = xstart; xkernel >= -width; xkernel--)
                        {
                            int cx = x + xkernel;
                            // Right of the image is treated as a lit outside pixel in this
                            // direction; the jump makes the next step land on the last column.
                            if (cx >= scratch.Width)
                            {
                                xkernel -= cx - scratch.Width;
                                color = scratchHighlightColor;
                                isBlack = false;
                            }
                            else if (cx <= 0)
                            {
                                // The left image edge gives shadow in this direction and ends only
                                // the current row's horizontal scan.
                                color = scratchShadowColor;
                                break; // no more transparent pixels, break
                            }
                            else if ((scanX[cx].A & 0x01) == 0)
                            {
                                isBlack = false;
                                // Found a transparent pixel, color this based on direction
                                color = scratchHighlightColor;
                                // Below and to the left (xkernel < 0) settles the result as
                                // shadow. Below and right sets xkernel to 0 so that after the
                                // decrement the scan continues on the left side of the row.
                                if (ykernel > 0)
                                {
                                    if (xkernel < 0)
                                    {
                                        // Trend transparency towards shadow outside the selection
                                        color = scratchShadowColor;
                                        ykernel = width;
                                        break;
                                    }
                                    xkernel = 0;
                                }
                                else
                                {
                                    ykernel = 0;
                                    break;
                                }
                            }
                        }
                    }

                    lastIsBlack = isBlack;
                    if (isBlack)
                    {
                        color.A |= 2;
                    }

                    ptr->Bgra |= color.Bgra;

                    ptr--;
                }
            }
        }

        /// <summary>
        /// Win32 imports used by the help dialog: finding an already-loaded module, reading a
        /// string resource from it, and freeing a native icon handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Reads a string resource from a module that is already loaded, into a buffer of up to
        /// 1024 characters. Returns defaultText when the module isn't loaded or LoadString copies
        /// nothing.
        /// </summary>
        private static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
        {
            IntPtr resLib = GetModuleHandle(libraryName);
            if (resLib != IntPtr.Zero)
            {
                StringBuilder lpBuffer = new StringBuilder(1024);
                if (LoadString(resLib, ident, lpBuffer, 1024) > 0)
                {
                    return lpBuffer.ToString();
                }
            }
            return defaultText;
        }

        /// <summary>
        /// Opens the clicked link through the Paint.NET shell service, then moves focus back to the
        /// OK button.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            this.Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Expects base64 whose first four bytes hold the uncompressed length, read by BitConverter
        /// in machine byte order, followed by a gzip stream. The result is decoded as UTF-8.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the gzip part after the length prefix is copied into the stream, which is
                // then rewound so GZipStream reads it from the start.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                ms.Position = 0;

                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int totalRead = 0;
                    // Read can return fewer bytes than asked, so the loop repeats until the buffer
                    // is full. It stops early if the stream ends, leaving any remaining bytes as
                    // zero.
                    while (totalRead < buffer.Length)
                    {
                        int bytesRead = zip.Read(buffer, totalRead, buffer.Length - totalRead);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        totalRead += bytesRead;
                    }
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }
        private Button btn_HelpBoxOKButton;
        private RichTextBox rtb_HelpBox;
        /// <summary>
        /// Builds and shows a modal help dialog. The resource named helpContent is read as text,
        /// expanded by DecompressString, and shown as RTF in a read-only box with clickable links.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string text = "";
            using (Stream stream = assembly.GetManifestResourceStream(helpContent))
            using (StreamReader reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            using (Form dialog = new Form())
            {
                dialog.SuspendLayout();
                // The dialog is scaled by DPI from a 96 DPI design, so the fixed sizes and
                // positions below are logical pixels.
                dialog.AutoScaleDimensions = new SizeF(96f, 96f);
                dialog.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                // The "Help" text in the title and the "OK" on the button come from the system's
                // localized strings when that module is loaded, falling back to the English
                // defaults given here.
                dialog.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                dialog.AutoSize = false;
                dialog.ClientSize = new Size(564, 392);
                dialog.MinimumSize = new Size(330, 282);
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.ShowInTaskbar = false;
                dialog.MinimizeBox = false;
                dialog.StartPosition = FormStartPosition.CenterParent;

                /* Convert to Icon from Bitmap */
                using Bitmap iconBitmap = (Bitmap)StaticIcon;
                IntPtr hIcon = IntPtr.Zero;
                if (iconBitmap != null)
                {
                    // GetHicon creates a native icon handle from the plugin bitmap; it is
                    // destroyed once the dialog has closed.
                    hIcon = iconBitmap.GetHicon();
                    // Icon.FromHandle does not take ownership of the native handle, so DestroyIcon
                    // is called after the dialog closes.
                    dialog.Icon = System.Drawing.Icon.FromHandle(hIcon);
                }
                else
                {
                    dialog.ShowIcon = false;
                }


                /* OK Button */
                this.btn_HelpBoxOKButton = new Button
                {
                    AutoSize = true,
                    Text = LoadLocalizedString("user32.dll", 800, "OK"),
                    DialogResult = DialogResult.Cancel,
                    Size = new Size(84, 24),
                    Location = new Point(472, 359),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                // With DialogResult set to Cancel, clicking the button closes the modal dialog.
                dialog.Controls.Add(this.btn_HelpBoxOKButton);

                /* Help Text Area */
                this.rtb_HelpBox = new RichTextBox
                {
                    Size = new Size(564, 350),
                    Location = new Point(0, 0),
                    Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
                    DetectUrls = true,
                    WordWrap = true,
                    ScrollBars = RichTextBoxScrollBars.ForcedVertical,
                    BorderStyle = BorderStyle.None
                };
                rtb_HelpBox.Font = new Font(this.rtb_HelpBox.SelectionFont.Name, 10f);
                rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);
                // The RTF is loaded while the box is editable, and the box is locked again
                // afterwards.
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(text);
                rtb_HelpBox.ReadOnly = true;
                dialog.Controls.Add(this.rtb_HelpBox);
                dialog.ResumeLayout();
                dialog.ShowDialog();
                // Runs only after ShowDialog returns, so the icon handle stays valid while the
                // dialog is visible. When no bitmap was available, IntPtr.Zero is passed.
                DestroyIcon(hIcon);
            }
        }
        /// <summary>
        /// Sets the title of the settings window and enables its help button.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect window's title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Bevel Selection v5.2";

            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "SelectionTools.SelectionHelp.rtz";
            // The help content names an embedded resource, and the custom help type means the help
            // text comes from code rather than plain text. OnWindowHelpButtonClicked reads a
            // resource by such a name.
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;

            // Update base to ensure buttons work as expected
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// Relies on OnSetRenderInfo having run first, since that call fills scratchArgs and builds
        /// blurOp. Each call handles only rois[startIndex] to rois[startIndex + length - 1].
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            blurOp.OnRender(DstArgs, scratchArgs,
                SrcArgs, rois, startIndex, length, strengthAdjustment, keepOriginal, keepOriginalAlpha);
        }

        /// <summary>
        /// Blurs the scratch mask with a separable triangular kernel of the given radius. Covered
        /// weight becomes alpha, and the share of highlight pixels picks a colour between shadow
        /// and highlight. The result is then blended over the source.
        /// </summary>
        sealed class BlurColorAndBlendOp
        {
            /// <summary>
            /// Paint.NET's default blend op, used to composite the bevel colour over the source
            /// pixel.
            /// </summary>
            private UserBlendOp blendOp = UserBlendOps.CreateDefaultBlendOp();

            private int radius;
            /// <summary>
            /// Weight of a window fully covered by band pixels: the square of the weight sum. The
            /// mask's total weight is divided by it to give coverage.
            /// </summary>
            private long waSum;
            private int[] weights;

            /// <summary>
            /// 256 colours from shadow at index 0 to highlight at index 255, indexed by the share
            /// of highlight weight in the window.
            /// </summary>
            private ColorBgra[] lerpTable;

            public BlurColorAndBlendOp(int radius, ColorBgra highlightColor, ColorBgra shadowColor)
            {
                this.radius = radius;
                this.weights = CreateBlurWeights(this.radius);
                this.CalculateBlurWeightTotal();
                this.lerpTable = MakeLerpTable(highlightColor, shadowColor);
            }

            private ColorBgra[] MakeLerpTable(ColorBgra highlightColor, ColorBgra shadowColor)
            {
                ColorBgra[] table = new ColorBgra[256];
                for (int i = 0; i < 256; ++i)
                {
                    table[i] = ColorBgra.Lerp(shadowColor, highlightColor, i / 255.0d);
                }

                return table;
            }

            /// <summary>
            /// Builds a triangular weight table of length 2r+1 that rises to r+1 in the middle. For
            /// example, radius 2 gives [1, 2, 3, 2, 1].
            /// </summary>
            public int[] CreateBlurWeights(double amount)
            {
                int halfLength = (int)(amount + 1);
                int[] table = new int[(halfLength * 2) - 1];
                for (int i = 0; i <= amount; ++i)
                {
                    table[i] = i + 1;
                    table[table.Length - i - 1] = table[i];
                }
                return table;
            }

            /// <summary>
            /// The kernel is the outer product of weights with itself, so its total is the square
            /// of the sum. For radius 2 the sum is 9 and waSum is 81.
            /// </summary>
            private void CalculateBlurWeightTotal()
            {
                long weightsSum = 0L;
                foreach (int weight in weights)
                {
                    weightsSum += weight;
                }

                foreach (int weight in weights)
                {
                    waSum += weightsSum * weight;
                }
            }

            /// <summary>
            /// For each row of each rectangle, keeps one column sum per kernel column. sums holds
            /// the weight of band pixels (alpha 255), and sumWeights holds the part that is
            /// highlight (G 255).
            /// </summary>
            public unsafe void OnRender(RenderArgs DstArgs, RenderArgs ScratchArgs, RenderArgs SrcArgs, Rectangle[] rois, int startIndex, int length, double strength, bool keepOriginal, bool keepOriginalAlpha)
            {
                Surface target = DstArgs.Surface;
                Surface scratch = ScratchArgs.Surface;
                Surface source = SrcArgs.Surface;
                int kernelLength = this.weights.Length;
                int kernelCenter = (kernelLength - 1) >> 1;
                const int numRepeats = 2;
                // Two int arrays of kernelLength entries share one stack block. At radius 50 that
                // is 101 × 2 × 4 = 808 bytes.
                int byteCount = kernelLength * numRepeats * sizeof(int);
                byte* stackMemory = stackalloc byte[byteCount];

                // Montage the memory in 'stackMemory' into two 1-D int-arrays:
                // sums, sumWeights

                int* sums = (int*)stackMemory;
                int* sumWeights = (int*)stackMemory + kernelLength;

                for (int roiIndex = startIndex; roiIndex < startIndex + length; ++roiIndex)
                {
                    Rectangle roi = rois[roiIndex];

                    // Rectangles with no width or height are skipped, so the first-pixel code
                    // below always has a pixel to write.
                    if (roi.Height < 1 || roi.Width < 1)
                    {
                        continue;
                    }

                    for (int y = roi.Top; y < roi.Bottom; ++y)
                    {
                        // The column sums restart on every row because a column sum depends on the
                        // rows around y.
                        BufferUtil.Clear(stackMemory, (ulong)byteCount);
                        int totalWeight = 0;
                        int weightedSum = 0;
                        ColorBgra* dstPtr = target.GetPointPointerUnchecked(roi.Left, y);
                        ColorBgra* srcPtr = source.GetPointPointerUnchecked(roi.Left, y);
                        // Fills every kernel column for the first pixel of the row. Columns
                        // outside the image keep their zeroed sums and add nothing.
                        for (int i = 0; i < kernelLength; ++i)
                        {
                            int x = roi.Left + i - kernelCenter;
                            sums[i] = 0;
                            sumWeights[i] = 0;

                            if (x >= 0 && x < scratch.Width)
                            {
                                for (int j = 0; j < kernelLength; ++j)
                                {
                                    int yy = y + j - kernelCenter;

                                    if (yy >= 0 && yy < scratch.Height)
                                    {
                                        ColorBgra srcPixel = scratch.GetPointUnchecked(x, yy);
                                        int weight = this.weights[j];

                                        if (srcPixel.A == 255)
                                        {
                                            sums[i] += weight;

                                            if (srcPixel.G == 255)
                                            {
                                                sumWeights[i] += weight;
                                            }
                                        }
                                    }
                                }
                                // 2D total
                                int columnWeight = this.weights[i];

                                // Column i is weighted by weights[i], which gives the 2D
                                // triangular kernel. With radius 1 (weights 1, 2, 1), a window
                                // full of band pixels gives 4 × 4 = 16, which equals waSum.
                                totalWeight += columnWeight * sums[i];
                                weightedSum += columnWeight * sumWeights[i];
                            }
                        }

                        // Blend: Coded to handle undoing, where SrcArgs surface is the original.
                        if (totalWeight == 0)
                        {
                            *dstPtr = (keepOriginal) ? *srcPtr : ColorBgra.Transparent;
                        }
                        else
                        {
                            // Coverage scaled to 0 to 255. With radius 1, totalWeight 8 of waSum
                            // 16 gives 127.
                            int amt = (int)((long)totalWeight * 255 / this.waSum);
                            // weightedSum never exceeds totalWeight, so the index stays between 0
                            // and 255. Half the covered weight being highlight picks index 127,
                            // midway between the two colours.
                            ColorBgra sumColor = this.lerpTable[(int)((long)weightedSum * 255 / totalWeight)];
                            // strength ranges from 0 to 1, so alpha stays within 0 to amt. For
                            // example, amt 127 at strength 0.5 gives 63.
                            sumColor.A = (byte)(amt * strength);
                            if (keepOriginal)
                            {
                                ColorBgra blended = blendOp.Apply(*srcPtr, sumColor);
                                // Copying the source alpha back means the bevel changes colour
                                // only and cannot make transparent areas opaque or the reverse.
                                if (keepOriginalAlpha)
                                {
                                    blended.A = (*srcPtr).A;
                                }
                                *dstPtr = blended;
                            }
                            else
                            {
                                *dstPtr = sumColor;
                            }
                        }

                        // Rest of pixel in this roi row
                        ColorBgra* dstPtrInc = dstPtr + 1;
                        ColorBgra* srcPtrInc = srcPtr + 1;
                        // For each later pixel the window moves one column right. Old column sums
                        // are shifted down and only the column that enters is computed.
                        for (int x = roi.Left + 1; x < roi.Right; ++x)
                        {
                            // shift values
                            for (int i = 0; i < kernelLength - 1; i++)
                            {
                                sums[i] = sums[i + 1];
                                sumWeights[i] = sumWeights[i + 1];
                            }

                            // Calculate total minus last so we don't have to inner loop
                            int totalWeightShifted = 0;
                            int weightedSumShifted = 0;
                            // The weights are triangular rather than flat, so each kept column has
                            // a new position weight. The total must be summed again instead of
                            // subtracting the column that left.
                            for (int i = 0; i < kernelLength - 1; i++)
                            {
                                int columnWeight = this.weights[i];

                                totalWeightShifted += columnWeight * sums[i];
                                weightedSumShifted += columnWeight * sumWeights[i];
                            }

                            // The entering column sits at kernel slot kernelLength - 1, which is
                            // image column x + kernelCenter. It stays zero when it falls outside
                            // the image.
                            int newX = kernelLength - 1;
                            sums[newX] = 0;
                            sumWeights[newX] = 0;
                            // check edges and add our sums for last horizontal value
                            int cx = x + newX - kernelCenter;
                            if (cx >= 0 && cx < scratch.Width)
                            {
                                for (int j = 0; j < kernelLength; ++j)
                                {
                                    int cyy = y + j - kernelCenter;

                                    if (cyy >= 0 && cyy < scratch.Height)
                                    {
                                        ColorBgra srcPixel = scratch.GetPointUnchecked(cx, cyy);
                                        int weight = this.weights[j];

                                        if (srcPixel.A == 255)
                                        {
                                            sums[newX] += weight;

                                            if (srcPixel.G == 255)
                                            {
                                                sumWeights[newX] += weight;
                                            }
                                        }
                                    }
                                }

                                int columnWeight = this.weights[newX];

                                totalWeightShifted += columnWeight * sums[newX];
                                weightedSumShifted += columnWeight * sumWeights[newX];
                            }

                            // Same blend as the first pixel, applied through the advancing
                            // pointers dstPtrInc and srcPtrInc.
                            if (totalWeightShifted == 0)
                            {
                                *dstPtrInc = (keepOriginal) ? *srcPtrInc : ColorBgra.Transparent;
                            }
                            else
                            {
                                int amt = (int)((long)totalWeightShifted * 255 / this.waSum);
                                ColorBgra sumColor = this.lerpTable[(int)((long)weightedSumShifted * 255 / totalWeightShifted)];
                                sumColor.A = (byte)(amt * strength);
                                if (keepOriginal)
                                {
                                    ColorBgra blended = blendOp.Apply(*srcPtrInc, sumColor);
                                    if (keepOriginalAlpha)
                                    {
                                        blended.A = (*srcPtrInc).A;
                                    }
                                    *dstPtrInc = blended;
                                }
                                else
                                {
                                    *dstPtrInc = sumColor;
                                }
                            }

                            dstPtrInc++;
                            srcPtrInc++;
                        }
                    }
                }
            }
        }
    }
}
