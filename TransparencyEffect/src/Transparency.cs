// PDN stuff:
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
////////////////////////////////////////////////////////////////////////
// Additional stuff:
using System.Windows.Forms;
using System.IO;
using PaintDotNet.AppModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;


namespace TransparencyEffect
{
    ////////////////////////////////////////////////////////////////////////
    // This is the internal name of the effects plugin, not shown to users.
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Transparency")]
    [EffectCategory(EffectCategory.Adjustment)]
		public class TransparencyEffectPlugin
    			: PropertyBasedEffect
		{
				////////////////////////////////////////////////////////////////////////
				// These are the names that show up in the UI (and Effects menu).
				////////////////////////////////////////////////////////////////////////
    		public static string StaticName
    		{
    			    get { return "Transparency"; }
    		}
    	
            ////////////////////////////////////////////////////////////////////////
            // The icon that shows up in the UI.
            ////////////////////////////////////////////////////////////////////////
    		public static System.Drawing.Image StaticIcon
    		{
    			    // A new Bitmap is built from the embedded resource on every access.
    			    get { return new Bitmap(typeof(TransparencyEffectPlugin), "Transparency.png"); }
    		}
    		
    		////////////////////////////////////////////////////////////////////////
    		// Give the plugin a submenu to appear under.
    		////////////////////////////////////////////////////////////////////////
  			public static string SubmenuName
            {
    		  	  // A null submenu places the effect directly in the category menu.
    		  	  get { return null; }
            }
    	
            /// <summary>
            /// These names key the token properties and must match those used in
            /// OnCreatePropertyCollection and OnSetRenderInfo.
            /// </summary>
            public enum PropertyNames
            {
               Amount1,
               Amount2,
               Amount3,
            }
    	
            ////////////////////////////////////////////////////////////////////////

            private RichTextBox rtb_HelpBox;
            private Button btn_HelpBoxOKButton;

            private int Amount1;
            private bool Amount2;
            private bool Amount3;

            ////////////////////////////////////////////////////////////////////////
            // The TransparencyEffectPlugin constructor. All managed PDN plugins must 
            // pass up the 3 statics above,
            // plus any effect flags they want.
            ////////////////////////////////////////////////////////////////////////
    		public TransparencyEffectPlugin ()
        			: base (StaticName,
    				        StaticIcon,
							SubmenuName,
	          			    new EffectOptions { Flags = EffectFlags.Configurable })

    		{
            } // public TransparencyEffectPlugin ()

            ////////////////////////////////////////////////////////////////////////
            // Update the HelpLink when a user clicks a link:

            private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
            {
                // The link text from the RichTextBox is handed to the host shell to open, then
                // focus returns to the OK button.
                Services.GetService<IShellService>().LaunchUrl (null, e.LinkText);
                btn_HelpBoxOKButton.Focus();
            }
                       
            ////////////////////////////////////////////////////////////////////////
            // Pull text out of the HDR of the main program to keep the two programs
            // translations and text consistent.

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
			private static extern IntPtr GetModuleHandle(string lpModuleName);

			[DllImport("user32.dll", CharSet = CharSet.Unicode)]
			private static extern int LoadString(IntPtr hInstance,
                                                uint uID, StringBuilder lpBuffer, 
                                                int nBufferMax);

			[DllImport("user32.dll")]
			private static extern bool DestroyIcon(IntPtr hIcon);

            private static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
            {
                   // GetModuleHandle only finds a module already loaded in this process; it never
                   // loads one, so a zero handle falls back to the default text.
                   IntPtr resLib = GetModuleHandle(libraryName);
                   if (resLib != IntPtr.Zero)
                   {
                         StringBuilder sb = new StringBuilder(1024);
                         // LoadString returns the number of characters copied; zero means the
                         // resource id is absent, and the default text is used instead.
                         if (LoadString(resLib, ident, sb, 1024) > 0)
                         {
                               return sb.ToString();
                         }
                   }
                   return defaultText;
            } // LoadLocalizedString

            ////////////////////////////////////////////////////////////////////////
            // Decompress the help content:
            
			public static string DecompressString(string compressedText)
			{
				byte[] buff = Convert.FromBase64String(compressedText);
				using (MemoryStream ms = new MemoryStream())
				{
					// The first four bytes hold the uncompressed length, read in machine byte
					// order; the gzip stream starts right after them.
					int totalBytes = BitConverter.ToInt32(buff, 0);
					ms.Write(buff, 4, buff.Length - 4);

					// The output buffer is sized from that stored length, so a wrong header gives
					// truncated text or trailing zero bytes in the decoded string.
					byte[] buffer = new byte[totalBytes];
					// The stream must be rewound after writing, or the gzip reader would start at
					// the end and read nothing.
					ms.Position = 0;

					using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
					{
						int dataRead = 0;
						// A single Read may return fewer bytes than asked, so reading repeats
						// until the buffer is full or the stream ends.
						while (dataRead < buffer.Length)
						{
							int byteCount = gzip.Read(buffer, dataRead, buffer.Length - dataRead);
							if (byteCount == 0)
								break;
							dataRead += byteCount;
						}
					}

					// Decoding uses the whole buffer, including any unfilled tail if the stream
					// ended early.
					return Encoding.UTF8.GetString(buffer);
				}
			}
			
			////////////////////////////////////////////////////////////////////////
            // Called when the user clicks the ? button:
            
			private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
			{
                Assembly assembly = Assembly.GetExecutingAssembly();
                string contents = "";
                // The resource name comes from WindowHelpContent and must match the embedded
                // resource's full name; a missing resource gives a null stream.
                using (Stream stream = assembly.GetManifestResourceStream(helpContent))
                using (StreamReader reader = new StreamReader(stream))
                contents =  reader.ReadToEnd();

                using (Form HelpBox = new Form())
                {
                        HelpBox.SuspendLayout();
                        HelpBox.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
                        HelpBox.AutoScaleMode = AutoScaleMode.Dpi;
                        // Window caption and button text reuse resource strings from user32.dll so
                        // they match the system language, with English defaults.
                        HelpBox.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 0x00000328, "Help");
                        HelpBox.AutoSize = false;
                        // Client area is 564 by 392; the OK button location and text box size
                        // below are laid out against these numbers.
                        HelpBox.ClientSize = new Size (512 + 28 + 24, 320 + 36 + 36);
                        HelpBox.MinimumSize = new Size(330, 282);
                        HelpBox.FormBorderStyle = FormBorderStyle.Sizable;
                        HelpBox.ShowInTaskbar = false;
                        HelpBox.MinimizeBox = false;
                        HelpBox.StartPosition = FormStartPosition.CenterParent;
                        using Image iconImage = StaticIcon;
                        IntPtr hIcon = IntPtr.Zero;
                        if (iconImage is Bitmap bm)
                        {
                            // Convert the bitmap to an icon handle
                            hIcon = bm.GetHicon();
                            // Create a new Icon from the handle
                            HelpBox.Icon = Icon.FromHandle(hIcon);
                        }
                        else
                        {
                            HelpBox.ShowIcon = false;
                        }

                        // Create OK button:
                        btn_HelpBoxOKButton = new Button();
                        btn_HelpBoxOKButton.AutoSize = true;
                        btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 0x00000320, "OK");
                        // Cancel makes the button close the modal dialog without extra handlers.
                        btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                        btn_HelpBoxOKButton.Size = new System.Drawing.Size(84, 24);
                        btn_HelpBoxOKButton.Location = new System.Drawing.Point (472, 359);
                        btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                        HelpBox.Controls.Add(btn_HelpBoxOKButton);

                        // Create RichTextBox:
                        rtb_HelpBox = new RichTextBox();
                        rtb_HelpBox.Size = new System.Drawing.Size(564, 350);
                        rtb_HelpBox.Location = new System.Drawing.Point(0, 0);
                        rtb_HelpBox.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
                        rtb_HelpBox.DetectUrls = true;
                        rtb_HelpBox.WordWrap = true;
                        rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                        rtb_HelpBox.BorderStyle = BorderStyle.None;
                        // The font family is copied from the current selection font and only the
                        // size is changed to 10 points.
                        rtb_HelpBox.Font = new System.Drawing.Font(rtb_HelpBox.SelectionFont.Name, 10f);
	                    rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);
                        // The box is made writable only while the Rtf text is assigned, then
                        // locked again so the help cannot be edited.
                        rtb_HelpBox.ReadOnly = false;
                        rtb_HelpBox.Rtf = DecompressString(contents);
                        rtb_HelpBox.ReadOnly = true;
                        HelpBox.Controls.Add(rtb_HelpBox);
                        HelpBox.ResumeLayout();

                        HelpBox.ShowDialog();
                        DestroyIcon(hIcon);
                }
            } // OnWindowHelpButtonClicked 
                      
            ////////////////////////////////////////////////////////////////////////

            protected override PropertyCollection OnCreatePropertyCollection()
            {
              List<Property> props = new List<Property>();

              // Slider range is -100 to 100 percent; the render formulas depend on this range to
              // stay within 0..255 alpha.
              props.Add(new Int32Property (PropertyNames.Amount1, 0, -100, 100)); // Amount1Slider
              props.Add(new BooleanProperty (PropertyNames.Amount2, false));
              props.Add(new BooleanProperty (PropertyNames.Amount3, false));

              List<PropertyCollectionRule> propRules = new List<PropertyCollectionRule>();

              // Amount3 must be disabled if Amount2 is true:
              propRules.Add(new ReadOnlyBoundToBooleanRule(PropertyNames.Amount3, PropertyNames.Amount2, true));

              return new PropertyCollection(props, propRules);
            } // OnCreatePropertyCollection

            ////////////////////////////////////////////////////////////////////////

            protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
            {
              ControlInfo configUI = CreateDefaultConfigUI(props);

              // composite control
              configUI.SetPropertyControlValue (PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Transparent                                    Opaque");
              // Slider colours run white to black to hint transparent on the left and opaque on
              // the right.
              configUI.SetPropertyControlValue (PropertyNames.Amount1, ControlInfoPropertyNames.SliderColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black });

              // Empty display names make the checkboxes show only their description text.
              configUI.SetPropertyControlValue (PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, string.Empty );
              configUI.SetPropertyControlValue (PropertyNames.Amount2, ControlInfoPropertyNames.Description, "Ignore transparent pixels");
              configUI.SetPropertyControlValue (PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, string.Empty );
              configUI.SetPropertyControlValue (PropertyNames.Amount3, ControlInfoPropertyNames.Description, "Replace transparent pixels with secondary color values");

              return configUI;
            } // OnCreateConfigUI
            
            protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
            {
              // Add help button to effect UI
              props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's " + StaticName + " v" + this.GetType().Assembly.GetName().Version.ToString(2);
              // With CustomViaCallback, the host calls OnWindowHelpButtonClicked and passes the
              // resource name set below.
              props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
              props[ControlInfoPropertyNames.WindowHelpContent].Value = "TransparencyEffect.Transparency.rtz";
              // The base call comes after the values are set so the host sees them.
              base.OnCustomizeConfigUIWindowProperties(props);
            } // OnCustomizeConfigUIWindowProperties
            
            ////////////////////////////////////////////////////////////////////////
            
            protected override void OnSetRenderInfo (PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
            {
              // Render info is different from configuration, so we must 
              // update the effect (this.Amount)
              Amount1 = token.GetProperty<Int32Property>(PropertyNames.Amount1).Value;
              // Token values are copied into fields here because Render reads the fields, not the
              // token.
              Amount2 = token.GetProperty<BooleanProperty>(PropertyNames.Amount2).Value;
              Amount3 = token.GetProperty<BooleanProperty>(PropertyNames.Amount3).Value;

              base.OnSetRenderInfo (token, dstArgs, srcArgs);
            } // OnSetRenderInfo
            
            ////////////////////////////////////////////////////////////////////////
            // This function is called by PDN and rois is the area selected by the 
            // user or the entire image if there is no selection.
            // Change the image automatically without writing
            // to the effect source image (srcArgs).
            // Do not change the sizes of any of the canvases.

            // Rendered in chunks (using ROI's) because:
            // 1) easier to support cancelling
            // 2) there is a finite stack size -- PDN dies if you exceed
            // 3) by processing smaller array sizes you increase cache perf
    		// Read src image and perform render effects on the dst image
    		////////////////////////////////////////////////////////////////////////

            protected override void OnRender(Rectangle[] rois, int startIndex, int length)
            {
                // An empty batch returns before touching the surfaces.
                if (length == 0) return;
                for (int i = startIndex; i < startIndex + length; ++i)
                {
                    Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
                }
            } // OnRender

    		////////////////////////////////////////////////////////////////////////
    		// This function does the real work of the effect. Both src and dst are
    		// Surface objects and since they are equal in size and structure,
    		// we will copy a row of pixels at a time, using pointers to
    		// advance through them both.
    		////////////////////////////////////////////////////////////////////////

            unsafe void Render(Surface dst,Surface src, Rectangle rect)
            {
                ColorBgra SecondaryColor = EnvironmentParameters.SecondaryColor;
                // Process each row in turn, starting at the top left pixel
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    // Bail out fast if something caused PDN to cancel
                    if (IsCancelRequested) return;
                	// Set the pointer to the start of the rectangle for guaranteed speed
                	ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                	// Destination pointer walks in step with the source pointer, so both surfaces
                	// must share the same layout for this rectangle.
                	ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);
                    for (int x = rect.Left; x < rect.Right; ++x)
                    {
                        ColorBgra value = *srcPtr;
                        // if this is a transparent pixel
                        if (value.A == 0)   
                        {
                            // if this is overwrite
                            if (Amount3 && !Amount2)    
                            {
                                // The secondary color is taken with alpha 0 so the slider formula
                                // below still raises it from zero like any other transparent
                                // pixel; its colour channels then show once alpha grows.
                                value = SecondaryColor.NewAlpha(0);
                            }
                            // Number 2 ignores transparent pixels.
                            if (!Amount2)
                            {
                                // When this pixel had alpha 0, the negative branch leaves it at 0,
                                // so a replaced secondary color stays invisible unless the slider
                                // is positive.
                                if (Amount1 >= 0) // positive Slider 1 results
                                {
                                    // Positive slider moves alpha toward 255 by a share of the
                                    // remaining gap: A=0 with Amount1=40 gives 0 + 255*40/100 =
                                    // 102, and 100 always reaches 255. FromBgraClamped keeps the
                                    // result inside 0..255.
                                    value = ColorBgra.FromBgraClamped (value.B, value.G, value.R, (value.A + (255f - value.A) * Amount1 / 100f));
                                }
                                else    // negative Slider 1 results
                                { 
                                   // Negative slider scales alpha down by its own proportion:
                                   // A=200 with Amount1=-50 gives 200 + 200*(-0.5) = 100, and -100
                                   // always reaches 0. The float division keeps fractions from
                                   // truncating to zero.
                                   value = ColorBgra.FromBgraClamped (value.B, value.G, value.R, (value.A + (value.A * (Amount1 / 100.0f))));
                                }
                            }
                        }
                        // for translucent and opaque pixels in the image
                        else 
                        {
                            if (Amount1 >= 0) // positive Slider 1 results
                            {
                                value = ColorBgra.FromBgraClamped (value.B, value.G, value.R, (value.A + (255f - value.A) * Amount1 / 100f));
                            }
                            else    // negative Slider 1 results
                            { 
                               value = ColorBgra.FromBgraClamped (value.B, value.G, value.R, (value.A + (value.A * (Amount1 / 100.0f))));
                            }
                        }
                        *dstPtr = value;
                        // Both pointers advance once per pixel so they stay on the same column.
                        ++srcPtr;
                        ++dstPtr;
                    } // for x
                } // for y
            } // Render
    } // TransparencyEffectPlugin 
    ////////////////////////////////////////////////////////////////////////
    // This class defines the Supported Info for the plugin.
    ////////////////////////////////////////////////////////////////////////
    public class PluginSupportInfo
        : IPluginSupportInfo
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
	} // PluginSupportInfo
} // namespace
