/*
 * Feathers the current selection by rewriting pixel alpha from a soft mask. When render info is
 * set, PreRender paints a full-size mask that is white outside and black inside the selection. It
 * then runs a median at percentile 100 to push the white inward by the feather radius, and
 * Gaussian-blurs the result by the same radius into wrk. Each rendered rectangle reads wrk's red
 * channel and either scales the existing alpha or replaces it, depending on the boolean property.
 * The class also builds a help dialog that shows compressed RTF loaded from an embedded resource.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System.Runtime.InteropServices;
using System.Text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace SelectionTools
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Feather Selection Pro", Copyright = "Soften the edges of your selection")]
    public partial class FeatherSelectionEffectPlugin : PropertyBasedEffect
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandle")]
        static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadString")]
        static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Resolves a string through the Win32 string table of a module that must already be loaded
        /// in the process. Up to 1024 characters are read. If the module handle is zero or
        /// LoadString copies no characters, defaultText is returned.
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

        public static string StaticName
        {
            get
            {
                return "Feather Selection";
            }
        }
        public static Image StaticIcon
        {
            get
            {
                // Uses the 32-pixel image when the UI is scaled above 100 percent, and the smaller
                // one otherwise.
                if (UIScaleFactor.Current.Scale > 1.0)
                    return new Bitmap(typeof(FeatherSelectionEffectPlugin), "FeatherPro32.png");
                else
                    return new Bitmap(typeof(FeatherSelectionEffectPlugin), "FeatherPro.png");
            }
        }
        public enum PropertyNames
        {
            Amount1,
            Amount2,
        }
        /// <summary>
        /// Amount1 is the feather radius (1 to 10) used for both the median and the blur. Amount2
        /// chooses CombineAlpha when true and CalculateAlpha when false. Both fields are
        /// overwritten from the token in OnSetRenderInfo.
        /// </summary>
        int Amount1 = 1;
        bool Amount2 = true;
        private GaussianBlurEffect gaussianblurEffect = new GaussianBlurEffect();
        private MedianEffect medianEffect = new MedianEffect();
        public FeatherSelectionEffectPlugin() : base(StaticName, StaticIcon, "Selection", new EffectOptions { Flags = EffectFlags.Configurable | EffectFlags.SupportsForegroundBackground })
        {
        }
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            return new PropertyCollection(new List<Property>
            {
                new Int32Property(PropertyNames.Amount1, 1, 1, 10),
                new BooleanProperty(PropertyNames.Amount2, true)
            });
        }
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = CreateDefaultConfigUI(props);
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Feather Radius");
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.Description, "Combine alpha");
            PdnRegion selectionRegion = EnvironmentParameters.GetSelectionAsPdnRegion();
            // Whole-canvas test: when the selection is a single scan rectangle equal to the source
            // bounds, the radius control carries the warning text; any other selection clears that
            // description.
            if (selectionRegion.GetRegionScans().Length == 1 && (selectionRegion.GetRegionScans()[0] == EnvironmentParameters.SourceSurface.Bounds)) {
                configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.Description, "Note: This effect is designed to work with selections.\nSelect the area you wish to modify before running this\neffect. The change follows along the \"marching ants\"\nselection.\nError: Entire canvas selected.");
            } else {
                configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.Description, String.Empty);
            }
            return configUI;
        }
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            Amount1 = token.GetProperty<Int32Property>(PropertyNames.Amount1).Value;
            Amount2 = token.GetProperty<BooleanProperty>(PropertyNames.Amount2).Value;
            // The mask covers the whole surface, so it is built once here for each configuration
            // rather than once per region of interest. OnRender only reads wrk and relies on
            // PreRender having filled it.
            PreRender(dstArgs.Surface, srcArgs.Surface);
            base.OnSetRenderInfo(token, dstArgs, srcArgs);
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
        
        #region HelpBox
        private RichTextBox rtb_HelpBox;
        private Button btn_HelpBoxOKButton;

        /// <summary>
        /// Opens the clicked URL through the host's shell service, then hands focus back to the OK
        /// button.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Services.GetService<IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Expects Base64 text whose decoded bytes start with a four-byte Int32 holding the
        /// decompressed length, followed by GZip data. The result is that many bytes decoded as
        /// UTF-8. If the stream ends early, the remaining buffer bytes stay zero.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Skips the length prefix, and the position is reset so GZipStream reads the
                // compressed bytes from their start.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);
                byte[] buffer = new byte[msgLength];
                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    // Stream.Read may return fewer bytes than requested, so count up the
                    // number of bytes read until the whole buffer is filled.
                    for (int totalBytesRead = 0; totalBytesRead < buffer.Length;)
                    {
                        int bytesRead = zip.Read(buffer, totalBytesRead, buffer.Length - totalBytesRead);
                        if (bytesRead == 0)
                            break;
                        totalBytesRead += bytesRead;
                    }
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Treats helpContent as a manifest resource name, reads that resource as text, and
        /// decompresses it into RTF. The RTF is shown in a modal, resizable dialog.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string result = "";

            using (Stream stream = assembly.GetManifestResourceStream(helpContent))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    result = reader.ReadToEnd();
                }
            }

            using (Form form = new Form())
            {
                form.SuspendLayout();
                form.AutoScaleDimensions = new SizeF(96F, 96F);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // The window title and the button caption come from LoadLocalizedString, falling
                // back to the default text passed in.
                form.Text = StaticName + " - " + LoadLocalizedString(@"user32.dll", 808, "Help");
                form.AutoSize = false;
                form.ClientSize = new Size(564, 392);
                form.MinimumSize = new Size(330, 282);
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.ShowInTaskbar = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                // Setting icon
                using Bitmap iconBitmap = (Bitmap)StaticIcon;
                IntPtr hIcon = IntPtr.Zero;
                if (iconBitmap != null)
                {
                    // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
                    // ownership of. The handle is released with DestroyIcon once the dialog has
                    // closed.
                    hIcon = iconBitmap.GetHicon();
                    form.Icon = Icon.FromHandle(hIcon);
                }
                else
                {
                    form.ShowIcon = false;
                }

                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString(@"user32.dll", 800, "OK");
                // Because it is the form's CancelButton and returns DialogResult.Cancel, both
                // clicking it and pressing Esc close the dialog.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                form.CancelButton = btn_HelpBoxOKButton;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                // Placed at the bottom-right of the 564 by 392 client area (472 + 84 = 556, 359 +
                // 24 = 383) and anchored there so it follows resizing.
                btn_HelpBoxOKButton.Location = new Point(472, 359);
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(btn_HelpBoxOKButton);

                rtb_HelpBox = new RichTextBox();
                // The text box fills the top 350 pixels of the client area and stretches on all
                // sides, leaving a strip below for the button.
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the control's current font family but sets the size to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10f);
                rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(result);
                rtb_HelpBox.ReadOnly = true;
                form.Controls.Add(rtb_HelpBox);

                form.ResumeLayout();
                form.ShowDialog();
                DestroyIcon(hIcon);
            }
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Feather Selection Pro v5.2";
            // The help content is an embedded resource name rather than text; CustomViaCallback
            // leaves displaying it to the effect's own handler.
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "SelectionTools.SelectionHelp.rtz";
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        #endregion
        #region Mask
        private Surface wrk;
        private Surface aux;
        private Rectangle[] rois;
        private PropertyCollection gaussianblurProps;
        private PropertyCollection medianProps;
        #endregion
        /// <summary>
        /// Releases the two cached mask surfaces and both helper effects, nulling each field so a
        /// repeated dispose does nothing.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                wrk?.Dispose();
                wrk = null;
                aux?.Dispose();
                aux = null;
                gaussianblurEffect?.Dispose();
                gaussianblurEffect = null;
                medianEffect?.Dispose();
                medianEffect = null;
            }
            base.OnDispose(disposing);
        }
        void PreRender(Surface dst, Surface src)
        {
            // Surfaces are allocated lazily at the source size and then reused for later
            // configurations.
            if (wrk == null)
            {
                wrk = new Surface(src.Size);
            }
            if (aux == null)
            {
                aux = new Surface(src.Size);
            }
            // Cancellation is checked between the stages and ends mask building at that point.
            if (IsCancelRequested)
            {
                return;
            }
            // Mask convention: white (255) outside the selection and black (0) inside; later
            // passes read only the red channel.
            wrk.Fill(ColorBgra.White);
            if (IsCancelRequested)
            {
                return;
            }
            wrk.Fill(EnvironmentParameters.GetSelectionAsPdnRegion(), ColorBgra.Black);
            medianEffect.EnvironmentParameters = EnvironmentParameters;
            medianProps = medianEffect.CreatePropertyCollection();
            PropertyBasedEffectConfigToken medianToken = new PropertyBasedEffectConfigToken(medianProps);

            // Percentile 100 takes the highest value in each neighbourhood, so white eats Amount1
            // pixels into the black selection. For example, with radius 3, a pixel 2 pixels inside
            // the edge turns white.
            medianToken.SetPropertyValue(MedianEffect.PropertyNames.Radius, Amount1);
            medianToken.SetPropertyValue(MedianEffect.PropertyNames.Percentile, 100);
            medianEffect.SetRenderInfo(medianToken, new RenderArgs(aux), new RenderArgs(wrk));
            if (IsCancelRequested)
            {
                return;
            }
            // The median reads wrk and writes aux; the blur below reads aux and writes back into
            // wrk, so the finished mask ends up in wrk.
            medianEffect.Render(new Rectangle[]
            {
                aux.Bounds
            }, 0, 1);

            // Apply Gaussian Blur
            gaussianblurEffect.EnvironmentParameters = EnvironmentParameters;
            gaussianblurProps = gaussianblurEffect.CreatePropertyCollection();
            PropertyBasedEffectConfigToken gaussianblurToken = new PropertyBasedEffectConfigToken(gaussianblurProps);

            // Blurring by the same radius turns the hard edge of the shrunk mask into a ramp of
            // grey values about Amount1 pixels wide on either side of it.
            gaussianblurToken.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, Amount1);
            gaussianblurEffect.SetRenderInfo(gaussianblurToken, new RenderArgs(wrk), new RenderArgs(aux));
            if (IsCancelRequested)
            {
                return;
            }
            gaussianblurEffect.Render(new Rectangle[]
            {
                wrk.Bounds
            }, 0, 1);
        }
        /// <summary>
        /// Scales the source alpha by the inverse of the mask: alpha = A * (255 - R) / 255.
        /// Example: A = 200 with mask R = 51 gives 200 * 204 / 255 = 160. A white mask pixel gives
        /// 0, and a black one keeps A. Colour channels are copied unchanged.
        /// </summary>
        unsafe void CombineAlpha(Surface dst, Surface src, Surface mask, Rectangle rect)
        {
            for (int y = rect.Top; y < rect.Bottom && !IsCancelRequested; y++)
            {
                ColorBgra* srcptr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstptr = dst.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* maskptr = mask.GetPointPointerUnchecked(rect.Left, y);
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    *dstptr = srcptr->NewAlpha((byte)(srcptr->A * ((255.0 - maskptr->R) / 255.0)));
                    srcptr++;
                    dstptr++;
                    maskptr++;
                }
            }
        }
        /// <summary>
        /// Replaces rather than scales alpha: any pixel with non-zero alpha gets 255 - R from the
        /// mask, so R = 51 gives 204 whatever the original alpha was. Fully transparent pixels are
        /// copied as they are.
        /// </summary>
        unsafe void CalculateAlpha(Surface dst, Surface src, Surface mask, Rectangle rect)
        {
            for (int y = rect.Top; y < rect.Bottom && !IsCancelRequested; y++)
            {
                ColorBgra* srcptr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstptr = dst.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* maskptr = mask.GetPointPointerUnchecked(rect.Left, y);
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    *dstptr = 0 >= srcptr->A ? *srcptr : srcptr->NewAlpha((byte)(255 - maskptr->R));
                    srcptr++;
                    dstptr++;
                    maskptr++;
                }
            }
        }
        /// <summary>
        /// Amount2 picks the alpha rule for each rectangle; both rules read the mask that PreRender
        /// left in wrk.
        /// </summary>
        void Render(Surface dst, Surface src, Rectangle rect) 
        {
            if (this.Amount2)
            {
                CombineAlpha(dst, src, wrk, rect);
                return;
            }
            CalculateAlpha(dst, src, wrk, rect);
        }
    }
}
