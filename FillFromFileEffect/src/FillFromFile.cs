/*
 * Renders a picture loaded from an image file onto the canvas as a Paint.NET effect, with settings
 * for placement, zoom, nearest-neighbor rounding and plain or mirrored tiling. The property
 * collection and config UI define five settings. OnSetRenderInfo copies them into fields and
 * reloads the file, then OnRender walks each region and Render maps every destination pixel back
 * into the loaded surface to sample it. The loaded surface is held in _img and shared by all
 * render calls, so the settings must be read before the file is loaded. If no picture loads,
 * source pixels are copied unchanged. A help button shows compressed RTF stored as an embedded
 * resource.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FillFromFileEffect
{
    /// <summary>
    /// Supplies the plugin metadata shown by the host, reading each value from attributes and the
    /// version of the assembly that holds this type.
    /// </summary>
    public class PluginSupportInfo
        : IPluginSupportInfo
    {
        public string Author => GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        public string Copyright => GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
        public string DisplayName => GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
        public Version Version => GetType().Assembly.GetName().Version;
        public Uri WebsiteUri => new("https://ElvoZa.example/pdn");
    }

    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "From File")]
    public partial class FillFromFileEffectPlugin
        : PropertyBasedEffect
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns a string resource from a module that is already loaded in the process, since
        /// GetModuleHandle does not load anything. If the module is absent or LoadString copies no
        /// characters, the caller's default text is used. Text longer than the 1024-character
        /// buffer comes back truncated.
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
        /// Keys that tie each property in the collection to its UI control and to the token value
        /// read back in OnSetRenderInfo.
        /// </summary>
        public enum PropertyNames
        {
            Amount1, // FillFromFileFileName
            Amount2, // FillFromFilePlacement
            Amount3, // FillFromFileZoom
            Amount4, // FillFromFileNearestNeighbor
            Amount5, // FillFromFileTiling
        }

        public static string StaticName => "From File";
        public static System.Drawing.Image StaticIcon => new Bitmap(typeof(FillFromFileEffectPlugin), "FillFromFile.png");
        public static string SubmenuName => "Fill";

        private RichTextBox rtb_HelpBox;
        private Button btn_HelpBoxOKButton;

        /// <summary>
        /// These defaults match those in OnCreatePropertyCollection, and OnSetRenderInfo overwrites
        /// all five fields before any rendering.
        /// </summary>
        string Amount1 = "";
        Pair<double, double> Amount2 = Pair.Create(-1.0, -1.0);
        double Amount3 = 1.0;
        bool Amount4 = false;
        byte Amount5 = (byte)Amount5Options.Amount5Option1;

        public FillFromFileEffectPlugin()
                : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
        {
        }

        /// <summary>
        /// Opens the clicked link through the host's shell service, then moves focus back to the OK
        /// button so Enter or Esc still closes the dialog.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Services.GetService<IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Expects Base64 text whose first four bytes hold the uncompressed length, read with
        /// BitConverter, followed by a GZip stream. The output buffer is sized from that length.
        /// Reading loops because a single GZipStream.Read may return fewer bytes than asked. If the
        /// stream ends early, the rest of the buffer stays zero, and those bytes still go into the
        /// UTF-8 decode.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gZipBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream())
            {
                int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                // Only the GZip payload goes into the stream, skipping the four-byte length
                // prefix.
                memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                var buffer = new byte[dataLength];

                // Rewinds to the start, since the writes left the position at the end and the
                // decompressor would otherwise read nothing.
                memoryStream.Position = 0;
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    int totalRead = 0;
                    while (totalRead < buffer.Length)
                    {
                        int bytesRead = gZipStream.Read(buffer, totalRead, buffer.Length - totalRead);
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

        /// <summary>
        /// helpContent is used as a manifest resource name. Its text is Base64 GZip data that
        /// DecompressString turns into RTF for a modal, resizable dialog.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            var asm = Assembly.GetExecutingAssembly();
            string rtz = "";
            using (var stream = asm.GetManifestResourceStream(helpContent))
            {
                using (var reader = new StreamReader(stream))
                {
                    rtz = reader.ReadToEnd();
                }
            }

            using (Form form = new())
            {
                form.SuspendLayout();
                form.AutoScaleDimensions = new SizeF(96, 96);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                form.AutoSize = false;
                form.ClientSize = new Size(564, 392);
                form.MinimumSize = new Size(330, 282);
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.ShowInTaskbar = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                using Bitmap iconBitmap = (Bitmap)StaticIcon;
                // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
                // over, so it is kept here and released with DestroyIcon after the dialog closes.
                IntPtr hIcon = IntPtr.Zero;
                if (iconBitmap != null)
                {
                    hIcon = iconBitmap.GetHicon();
                    form.Icon = Icon.FromHandle(hIcon);
                }
                else
                {
                    form.ShowIcon = false;
                }

                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
                // The Cancel result, together with CancelButton, lets both the button and Esc
                // close the dialog.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                btn_HelpBoxOKButton.Location = new Point(472, 359);
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(btn_HelpBoxOKButton);
                form.CancelButton = btn_HelpBoxOKButton;

                rtb_HelpBox = new RichTextBox();
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(this.rtb_LinkClicked);
                // The RTF is assigned while the box is editable and then locked so the user cannot
                // change the help text.
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(rtz);
                rtb_HelpBox.ReadOnly = true;
                form.Controls.Add(rtb_HelpBox);
                form.ResumeLayout();
                form.ShowDialog();
                DestroyIcon(hIcon);
            }
        }

        public enum Amount5Options
        {
            Amount5Option1, // No Tiling - One copy only
            Amount5Option2, // Tiling - No Mirroring
            Amount5Option3, // Tiling with Vertical Mirror
            Amount5Option4, // Tiling with Horizontal Mirror
            Amount5Option5, // Tiling and Mirror Both Directions
        }

        /// <summary>
        /// Placement is a pair in [-2, 2] that defaults to (-1, -1), zoom runs from 0.01 to 10 and
        /// defaults to 1, and tiling defaults to a single copy.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>
            {
                new StringProperty(PropertyNames.Amount1, ""),
                new DoubleVectorProperty(PropertyNames.Amount2, Pair.Create(-1.0,-1.0), Pair.Create(-2.0,-2.0), Pair.Create(2.0,2.0)),
                new DoubleProperty(PropertyNames.Amount3, 1.0, 0.01, 10),
                new BooleanProperty(PropertyNames.Amount4, false),
                StaticListChoiceProperty.CreateForEnum(PropertyNames.Amount5, Amount5Options.Amount5Option1, false),
            };
            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            // A blank canvas image is drawn under the placement picker so the user can position
            // the offset pair visually.
            ImageResource image = ImageResource.FromImage(new Bitmap(typeof(FillFromFileEffectPlugin), "BlankCanvas.png"));
            ControlInfo configUI = CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Image file");
            configUI.SetPropertyControlType(PropertyNames.Amount1, PropertyControlType.FileChooser);
            // Restricts the file chooser to these extensions by default, while AllowAllFiles still
            // lets the user pick any file. Loading then depends on Image.FromFile accepting it.
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.FileTypes, new string[] {
                "png", "jpg", "gif", "bmp"
            });
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.AllowAllFiles, true);

            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "Placement");
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.StaticImageUnderlay, image);

            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, "Zoom");
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DecimalPlaces, 3);

            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "");
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.Description, "Nearest neighbor sampling");

            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.DisplayName, "");

            // Replaces the enum member names with readable labels in the tiling drop-down.
            PropertyControlInfo amount5Control = configUI.FindControlForPropertyName(PropertyNames.Amount5);
            amount5Control.SetValueDisplayName(Amount5Options.Amount5Option1, "No Tiling - One copy only");
            amount5Control.SetValueDisplayName(Amount5Options.Amount5Option2, "Tiling - No Mirroring");
            amount5Control.SetValueDisplayName(Amount5Options.Amount5Option3, "Tiling with Vertical Mirror");
            amount5Control.SetValueDisplayName(Amount5Options.Amount5Option4, "Tiling with Horizontal Mirror");
            amount5Control.SetValueDisplayName(Amount5Options.Amount5Option5, "Tiling and Mirror Both Directions");

            return configUI;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Fill From File v5.2";
            // Requests a help button that calls back into the effect. The content string below is
            // the resource name that OnWindowHelpButtonClicked opens.
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "FillFromFileEffect.FillFromFile.rtz";
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// Runs before rendering each time the settings change. The fields must be filled first
        /// because GetImageFromFile reads the file path from Amount1.
        /// </summary>
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            Amount1 = ((StringProperty)token.GetProperty(PropertyNames.Amount1)).Value;
            Amount2 = ((DoubleVectorProperty)token.GetProperty(PropertyNames.Amount2)).Value;
            Amount3 = ((DoubleProperty)token.GetProperty(PropertyNames.Amount3)).Value;
            Amount4 = ((BooleanProperty)token.GetProperty(PropertyNames.Amount4)).Value;
            // The list choice comes back as a boxed enum, so it is unboxed to int and then
            // narrowed to byte to match the values used in the sampling switch.
            Amount5 = (byte)(int)((StaticListChoiceProperty)token.GetProperty(PropertyNames.Amount5)).Value;
            PreRender(dstArgs.Surface, srcArgs.Surface);

            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }


        /// <summary>
        /// Renders only the slice of rois from startIndex through startIndex + length - 1.
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }


        /// <summary>
        /// Loads the file on first access when no surface is held, so Render still works if
        /// PreRender has not loaded it.
        /// </summary>
        protected Surface img
        {
            get
            {
                if (_img == null) GetImageFromFile();
                return _img;
            }
        }

        Surface _img = null;

        /// <summary>
        /// Releases any previous surface before loading, so a changed path never leaves a stale
        /// picture. Any exception from reading the file or from the Bitmap cast is swallowed and
        /// leaves _img null, which makes Render copy the source through.
        /// </summary>
        private void GetImageFromFile()
        {
            _img?.Dispose();
            _img = null;
            Bitmap source = null;

            try
            {
                // The false argument turns off embedded color management when decoding.
                source = (Bitmap)System.Drawing.Image.FromFile(Amount1, false);
            }
            catch (Exception) { }

            if (source != null)
            {
                _img = Surface.CopyFromBitmap(source);
                // The pixels are copied into the Surface, so the Bitmap and its file handle can be
                // released straight away.
                source.Dispose();
            }
            else
            {
                _img = null;
            }
        }


        /// <summary>
        /// Wraps the sample point into one copy of the image, then flips it on odd tiles for the
        /// mirror modes. For example, with width 100 and x = -30, floor(-0.3) gives ifmodx = -1 and
        /// x becomes 70. For Option3 the tile is odd, so x becomes 100 - 71 = 29. Clamped bilinear
        /// sampling then keeps neighbor lookups at the edges inside the surface.
        /// </summary>
        private static ColorBgra GetBilinearSampleWrappedWithMode(
            Surface src,
            float x,
            float y,
            byte wrapMode)
        {
            // Adjust for Wrapping
            int srcWidth = src.Width;
            int ifmodx = (int)Math.Floor((double)x / srcWidth);
            x -= ifmodx * srcWidth;

            int srcHeight = src.Height;
            int ifmody = (int)Math.Floor((double)y / srcHeight);
            y -= ifmody * srcHeight;

            // Additional Mirror Adjustment
            switch (wrapMode)
            {
                case (byte)Amount5Options.Amount5Option3:
                    // C# remainder keeps the sign, so -1 % 2 is -1. Testing != 0 rather than == 1
                    // makes negative odd tiles mirror too.
                    if (ifmodx % 2 != 0)
                        x = srcWidth - (x + 1);
                    break;
                case (byte)Amount5Options.Amount5Option4:
                    if (ifmody % 2 != 0)
                        y = srcHeight - (y + 1);
                    break;
                case (byte)Amount5Options.Amount5Option5:
                    if (ifmody % 2 != 0)
                        y = srcHeight - (y + 1);
                    if (ifmodx % 2 != 0)
                        x = srcWidth - (x + 1);
                    break;
            }
            return src.GetBilinearSampleClamped(x, y);
        }


        /// <summary>
        /// Loads the file once per settings change so the render calls share one decoded surface.
        /// </summary>
        private void PreRender(Surface dst, Surface src)
        {
            GetImageFromFile();
        }


        private unsafe void Render(Surface dst, Surface src, Rectangle rect)
        {
            if (img == null)
            {
                dst.CopySurface(src, rect.Location, rect);
                return;
            }

            // Sample coordinates are scaled by the reciprocal of zoom. At zoom 2 a destination
            // offset of 100 reads source pixel 50, so the picture appears twice as large.
            double Zoom = 1.0 / Amount3;
            Rectangle sb = EnvironmentParameters.SelectionBounds;
            // The offset is scaled by the selection's width and height but measured from the
            // canvas origin, since sb.Left and sb.Top are not subtracted.
            int w = sb.Right - sb.Left;
            int h = sb.Bottom - sb.Top;
            ColorBgra c;
            for (int y1 = rect.Top; y1 < rect.Bottom; y1++)
            {
                if (IsCancelRequested) return;
                ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y1);
                ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y1);
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    // Maps a placement component from [-1, 1] to a fraction in [0, 1], and from
                    // the full range [-2, 2] to [-0.5, 1.5]. The default -1 gives 0, so the
                    // picture's corner sits at the canvas origin. With 0 and a selection 200 wide,
                    // the offset is 100, and canvas x = 100 samples image x = 0.
                    float Xoffset = (float)(Amount2.First + 1) / 2;
                    float Yoffset = (float)(Amount2.Second + 1) / 2;
                    float xmsel = x - (Xoffset * w);
                    float ymsel = y1 - (Yoffset * h);
                    float sampleX = xmsel * (float)Zoom;
                    float sampleY = ymsel * (float)Zoom;
                    // Rounding to whole source pixels makes bilinear sampling fall on pixel
                    // centers, giving a nearest-neighbor look. Math.Round sends midpoints to the
                    // even integer.
                    if (Amount4)
                    {
                        sampleX = (float)Math.Round(sampleX);
                        sampleY = (float)Math.Round(sampleY);
                    }
                    if (Amount5 == (byte)Amount5Options.Amount5Option1)
                    {
                        // Coordinates are passed unwrapped, so tiling happens only in the other
                        // modes.
                        c = img.GetBilinearSample(sampleX, sampleY); // use to force 1 image
                    }
                    else
                    {
                        c = GetBilinearSampleWrappedWithMode(img, sampleX, sampleY, Amount5);
                    }
                    *dstPtr = c;
                    ++srcPtr;
                    ++dstPtr;
                }
            }
        }
    }
}
