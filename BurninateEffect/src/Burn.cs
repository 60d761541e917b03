/*
 * Renders a flames or smoke effect as a Paint.NET plugin. For each rectangle it runs the built-in
 * clouds effect into the destination, blends a desaturated copy of the source over those clouds
 * with an overlay blend, and then, depending on the chosen style, remaps green and blue into flame
 * colours and/or turns brightness into transparency. Settings flow from the properties built in
 * OnCreatePropertyCollection, through the token read in OnSetRenderInfo, into fields. PreRender
 * configures the shared clouds effect instance before OnRender uses it. A help window shows RTF
 * text stored as a base64, gzip-compressed embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.UnaryPixelOps;
using static PaintDotNet.UserBlendOps;

namespace BurninateEffect
{
    /// <summary>
    /// Supplies plugin metadata to the host; apart from the website, each value is read from an
    /// attribute or the version of the assembly that contains this type.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get
            {
                return this.GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            }
        }

        public string Copyright
        {
            get
            {
                return this.GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
            }
        }

        public string DisplayName
        {
            get
            {
                return this.GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            }
        }

        public Version Version
        {
            get
            {
                return this.GetType().Assembly.GetName().Version;
            }
        }

        public Uri WebsiteUri
        {
            get
            {
                return new Uri("https://flames.example/pdn");
            }
        }
    }

    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Flames")]
    public partial class BurninateEffectPlugin : PropertyBasedEffect
    {
        public static string StaticName
        {
            get
            {
                return "Flames";
            }
        }

        public static Image StaticIcon
        {
            get
            {
                // Loads Burninate.png as a manifest resource scoped to this type's namespace; each
                // call creates a new Bitmap, so the caller owns and disposes it, as the help
                // window does with its using declaration.
                return new Bitmap(typeof(BurninateEffectPlugin), "Burninate.png");
            }
        }

        public static string SubmenuName
        {
            get
            {
				return SubmenuNames.Render;
            }
        }

        /// <summary>
        /// The Configurable flag makes the host show the dialog built in OnCreateConfigUI;
        /// instanceSeed is the clock's tick count truncated to 32 bits, giving each effect instance
        /// its own base for GetRandomNumberGenerator.
        /// </summary>
        public BurninateEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
        {
            instanceSeed = (int)(DateTime.Now.Ticks);
        }

        public enum PropertyNames
        {
            Amount1,
            Amount2,
            Amount4,
            Amount3
        }

        /// <summary>
        /// Render tests the ordinals 0 to 3 of these values: ordinals below 2 get the flame colour
        /// remap, and odd ordinals get brightness-to-alpha transparency.
        /// </summary>
        public enum Amount4Options
        {
            Amount4Option1,
            Amount4Option2,
            Amount4Option3,
            Amount4Option4
        }


        #region HelpBox

        // Linkable help box for newer versions of Paint.NET
        private RichTextBox rtb_HelpBox;
        /// <summary>
        /// Both fields hold the controls of the most recently opened help window, so
        /// rtb_LinkClicked can move focus back to its button.
        /// </summary>
        private Button btn_HelpBoxOKButton;

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", EntryPoint = "LoadString", CharSet = CharSet.Unicode)]
        private static extern int LoadString(nint hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(nint hIcon);

        /// <summary>
        /// GetModuleHandle only finds a module already loaded in the process; if it finds none, or
        /// LoadString copies no characters into the 1024-character buffer, defaultText is returned.
        /// </summary>
        private static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
        {
            nint resLib = GetModuleHandle(libraryName);
            if (resLib != 0)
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
        /// Opens the clicked link through the host's shell service, then gives focus back to the OK
        /// button instead of leaving it in the text box.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            this.Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Expects base64 text whose first four bytes hold the decompressed length as a 32-bit
        /// integer in the machine's byte order, followed by gzip data; if the gzip stream ends
        /// early, the unfilled tail of the buffer stays as zero bytes in the decoded string.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                int messageLength = BitConverter.ToInt32(gzBuffer, 0);
                // Copies only the gzip payload, skipping the four-byte length prefix.
                memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[messageLength];

                // Rewinds so GZipStream reads the payload from its start rather than from the end
                // of the write.
                memoryStream.Position = 0;
                using (GZipStream gzip = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    var totalRead = 0;
                    while (totalRead < buffer.Length)
                    {
                        // Read may return fewer bytes than requested, so each pass asks for the
                        // remainder starting at totalRead.
                        var bytesRead = gzip.Read(buffer, totalRead, buffer.Length - totalRead);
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
        /// Called by the host for the "?" button, with helpContent being the resource name set in
        /// OnCustomizeConfigUIWindowProperties; the name must match an embedded resource exactly,
        /// including its namespace prefix.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            // First get the help text that is going to be displayed in the help window
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceValue = "";
            using (Stream stream = assembly.GetManifestResourceStream(helpContent))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    resourceValue = reader.ReadToEnd();
                }
            }

            // Now build the help window
            using (var helpBox = new Form())
            {
                // Layout stays suspended while the controls are added and resumes just before the
                // dialog is shown.
                helpBox.SuspendLayout();

                helpBox.AutoScaleDimensions = new SizeF(96f, 96f);
                helpBox.AutoScaleMode = AutoScaleMode.Dpi;
                helpBox.Text = $"{StaticName} - {LoadLocalizedString("user32.dll", 808, "Help")}";

                helpBox.AutoSize = false;
                helpBox.ClientSize = new Size(564, 392);
                helpBox.MinimumSize = new Size(330, 282);

                // These three are to mimick a standard looking Help window
                helpBox.FormBorderStyle = FormBorderStyle.FixedSingle;
                helpBox.ShowInTaskbar = false;
                helpBox.MinimizeBox = false;
                helpBox.StartPosition = FormStartPosition.CenterParent;

                using Bitmap iconBitmap = (Bitmap)BurninateEffectPlugin.StaticIcon;
                // Stays 0 when there is no icon; this is the handle DestroyIcon receives after the
                // dialog closes.
                nint hIcon = 0;
                if (iconBitmap == null)
                {
                    helpBox.ShowIcon = false;
                }
                else
                {
                    // GetHicon creates a native handle that Icon.FromHandle does not take
                    // ownership of, which is why DestroyIcon releases it once ShowDialog returns.
                    hIcon = iconBitmap.GetHicon();
                    helpBox.Icon = Icon.FromHandle(hIcon);
                }


                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
                // With a Cancel result and CancelButton set, both clicking the button and pressing
                // Escape close the dialog.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                // Places the button in the bottom-right corner of the 564×392 client area: 564 −
                // 84 − 8 = 472 and 392 − 24 − 9 = 359. The anchor keeps it there when the window
                // is resized.
                btn_HelpBoxOKButton.Location = new Point(472, 359);
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;  // Anchor to bottom right
                helpBox.Controls.Add(btn_HelpBoxOKButton);
                helpBox.CancelButton = btn_HelpBoxOKButton;


                // Finally, make a feature-rich richtextbox that will contain the actual message that we wish to display in the window
                rtb_HelpBox = new RichTextBox();
                // Fills the top 350 pixels, leaving the strip below for the button.
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.Vertical | RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the default font face and changes only the size to 10.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += this.rtb_LinkClicked;

                rtb_HelpBox.ReadOnly = false;
                // The resource text is decompressed into RTF before being assigned, and the box
                // ends up read-only so the help text can't be edited.
                rtb_HelpBox.Rtf = DecompressString(resourceValue);
                rtb_HelpBox.ReadOnly = true;

                helpBox.Controls.Add(rtb_HelpBox);


                helpBox.ResumeLayout();

                helpBox.ShowDialog();
                DestroyIcon(hIcon);
            }
        }

        #endregion


        /// <summary>
        /// These defaults match the property defaults, and OnSetRenderInfo overwrites them before
        /// each render.
        /// </summary>
        int Amount1 = 250;
        double Amount2 = 0.5;
        byte Amount4;
        byte Amount3;

        /// <summary>
        /// ThreadStatic gives each render thread its own generator, because OnRender can run on
        /// several threads at once and Random is not thread-safe.
        /// </summary>
        [ThreadStatic]
        private static Random RandomNumber;

        private int randomSeed;
        private int instanceSeed;
        /// <summary>
        /// A single clouds effect instance is shared by all render calls: PreRender sets its
        /// parameters, and Render asks it for each rectangle.
        /// </summary>
        PaintDotNet.Effects.CloudsEffect cloudsEffect = new PaintDotNet.Effects.CloudsEffect();
        PaintDotNet.UnaryPixelOps.Desaturate desaturateOp = new PaintDotNet.UnaryPixelOps.Desaturate();
        PaintDotNet.UserBlendOps.OverlayBlendOp overlayOp = new PaintDotNet.UserBlendOps.OverlayBlendOp();
        PaintDotNet.UserBlendOp normalOp = new PaintDotNet.UserBlendOps.NormalBlendOp();
		PaintDotNet.PropertySystem.PropertyCollection cloudsProps;


        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();

            props.Add(new Int32Property(PropertyNames.Amount1, 250, 2, 1000));	// Scale Fine
            // scale works well between 100 and 500
            props.Add(new DoubleProperty(PropertyNames.Amount2, 0.5, 0, 1));	// Roughness
            props.Add(StaticListChoiceProperty.CreateForEnum(PropertyNames.Amount4, Amount4Options.Amount4Option1, false));
            // The 0–255 range lets the later byte cast keep the value unchanged. Because the
            // control is an increment button, each Randomize click raises the value and so changes
            // the seed.
            props.Add(new Int32Property(PropertyNames.Amount3, 0, 0, 255));	// Random seed

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Scale");

            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "Roughness");
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DecimalPlaces, 3);

            // An empty display name leaves the style drop-down without a label.
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "");
            PropertyControlInfo Amount4Control = configUI.FindControlForPropertyName(PropertyNames.Amount4);
            Amount4Control.SetValueDisplayName(Amount4Options.Amount4Option1, "Normal Flames");
            Amount4Control.SetValueDisplayName(Amount4Options.Amount4Option2, "Transparent Flames");
            Amount4Control.SetValueDisplayName(Amount4Options.Amount4Option3, "Fog/Smoke");
            Amount4Control.SetValueDisplayName(Amount4Options.Amount4Option4, "Transparent Smoke/Steam");

            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlType(PropertyNames.Amount3, PaintDotNet.IndirectUI.PropertyControlType.IncrementButton);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.ButtonText, "Randomize");
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.Description, "HINT: Start by drawing a gradient from black to white before running this effect. Try different gradient shapes to vary the flames.");

            return configUI;
        }


        #region Help Button

        /// <summary>
        /// WindowHelpContent holds the resource name that the host later passes to
        /// OnWindowHelpButtonClicked as helpContent.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Set the title text of our custom effect configuration window
            props[ControlInfoPropertyNames.WindowTitle].Value = $"Kestrel's {StaticName} v5.2";

            // Add the help button "?" to the upper right corner of the configuration window, next to the X to close
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;

            // Set the resource path of the text file to display & load in the window help button
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "BurninateEffect.Burninate.rtz";

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        #endregion


        /// <summary>
        /// Copies the token's values into fields, then calls PreRender so the clouds effect is
        /// configured before any OnRender call asks it to render.
        /// </summary>
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            Amount1 = token.GetProperty<Int32Property>(PropertyNames.Amount1).Value;
            Amount2 = token.GetProperty<DoubleProperty>(PropertyNames.Amount2).Value;
            // Converts the enum choice to its ordinal, 0 to 3, which is what Render tests.
            Amount4 = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.Amount4).Value;
            Amount3 = (byte)token.GetProperty<Int32Property>(PropertyNames.Amount3).Value;
            randomSeed = Amount3;

            PreRender(dstArgs.Surface, srcArgs.Surface);
            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }


        #region Rendering Methods

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            // An empty batch returns before a generator is created.
            if (length == 0) return;

            // The generator is reseeded for each batch, based on that batch's first rectangle.
            RandomNumber = GetRandomNumberGenerator(rois, startIndex);

            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        /// <summary>
        /// XORs the instance seed, the user seed and the rectangle origin. Example: randomSeed 3 at
        /// (64, 128) gives 3 &lt;&lt; 16 = 196608 and 64 &lt;&lt; 8 = 16384, XORed with 128 and
        /// instanceSeed, so a different seed or batch position gives a different generator.
        /// </summary>
        private Random GetRandomNumberGenerator(Rectangle[] rois, int startIndex)
        {
            Rectangle rect = rois[startIndex];
            return new Random(
                instanceSeed ^
                (randomSeed << 16) ^
                (rect.X << 8) ^
                rect.Y);
        }


        /// <summary>
        /// Takes the clouds effect's default properties, overrides scale, roughness, normal mixing
        /// mode and seed, and sets its render info with this effect's dst and src, so later
        /// cloudsEffect.Render calls write clouds into this effect's destination.
        /// </summary>
        private void PreRender(Surface dst, Surface src)
        {
			// transcribed from the "Clouds Effect" plugin
			cloudsProps = cloudsEffect.CreatePropertyCollection();

			// Set it to our required values
			PropertyBasedEffectConfigToken cloudsToken = new PropertyBasedEffectConfigToken(cloudsProps);
			cloudsToken.SetPropertyValue(PaintDotNet.Effects.CloudsEffect.PropertyNames.Scale, Amount1);
			cloudsToken.SetPropertyValue(PaintDotNet.Effects.CloudsEffect.PropertyNames.Roughness, Amount2);
			cloudsToken.SetPropertyValue(PaintDotNet.Effects.CloudsEffect.PropertyNames.MixingMode, normalOp);
			cloudsToken.SetPropertyValue(PaintDotNet.Effects.CloudsEffect.PropertyNames.Seed, (int)Amount3);
	
		    // This just initializes the plugin setRenderInfo; it doesn't do the rendering.
		    cloudsEffect.SetRenderInfo(cloudsToken, new RenderArgs(dst), new RenderArgs(src));
        }


        /// <summary>
        /// Clamps to 0–255 and then truncates toward zero: 133.04 becomes 133, -355 becomes 0 and
        /// 300 becomes 255.
        /// </summary>
        private byte Clamp2Byte(double dValue)
        {
            if (dValue < 0.0)
            {
                return 0;
            }
            else if (dValue > 255.0)
            {
                return 255;
            }
            else
            {
                return (byte)dValue;
            }
        }

        unsafe private void Render(Surface dst, Surface src, Rectangle rect)
        {
            // Render the "Clouds" plugin then Desaturate then Overlay it with the original.

            cloudsEffect.Render(new Rectangle[] { rect }, 0, 1);

            for (int y = rect.Top; y < rect.Bottom; ++y)
            {
                ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);

                for (int x = rect.Left; x < rect.Right; ++x)
                {
                    // Starts from the source pixel, desaturates it, then overlays it with the
                    // clouds pixel already in dst.
                    ColorBgra f = *srcPtr;

                    f = desaturateOp.Apply(f);

                    f = overlayOp.Apply(f, *dstPtr);

                    // River of Lava flames
                    if (Amount4 < 2)
                    {
                        // Stretches the top of the green range: green 200 gives (200 − 140) ×
                        // 2.2173 = 133.04, so 133; green 140 or below gives 0.
                        f.G = Clamp2Byte((f.G - 140) * 2.2173);
                        // Uses the green just computed, so blue appears only where the new green
                        // exceeds 204. For example, green 255 gives 254 and then blue (254 − 204)
                        // × 5 = 250, while new green 133 gives blue 0.
                        f.B = Clamp2Byte((f.G - 204) * 5);
                    }

                    // Transparent flames
                    if (Amount4 % 2 == 1)
                    {
                        HsvColor hsvFlameColor = HsvColor.FromColor(f.ToColor());

                        int Hue = hsvFlameColor.Hue;
                        int Sat = hsvFlameColor.Saturation;
                        int Value = hsvFlameColor.Value;
                        byte newAlpha = f.A;

                        // The division by 100 treats Value as a 0–100 scale: Value 50 gives alpha
                        // 12750 / 100 = 127.
                        newAlpha = (byte)((255 * Value) / 100);    // Overwrite alpha with relevant "Lightness or Value"
                        Value = 100;                                // Maximize value so the flames require a shadow to see

                        // Converting back from HSV drops the pixel's alpha, so the saved alpha is
                        // written afterward.
                        f = ColorBgra.FromColor(new HsvColor(Hue, Sat, Value).ToColor());

                        f.A = newAlpha;
                    }

                    *dstPtr = f;

                    ++srcPtr;
                    ++dstPtr;
                }
            }
        }

        #endregion
    }
}
