/*
 * Implements a Paint.NET adjustment that first applies the built-in brightness/contrast adjustment
 * and then shifts each pixel along three complementary color axes. Five integer settings are
 * declared in OnCreatePropertyCollection, labeled in OnCreateConfigUI, copied into fields by
 * OnSetRenderInfo, and partly handed to the nested contrastEffect by PreRender. OnRender calls
 * Render for each rectangle. Render has contrastEffect write that rectangle into the destination,
 * then adjusts the result in place, so PreRender must run before any render call. A separate help
 * routine reads an embedded compressed resource, decompresses it to RTF and shows it in a modal
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
namespace ColorBalanceEffect
{
    using System.Drawing.Imaging;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Text;
    using PaintDotNet;
    using PaintDotNet.Effects;    
    using PaintDotNet.PropertySystem;
    using PaintDotNet.IndirectUI;
    

    [PluginSupportInfo(typeof(ColorBalanceEffect.PluginSupportInfo), DisplayName = "Color Balance")]
    // Specify the default Effect Category.
    // Choose from the EffectCategory enum to specify a predefined category. 
    [EffectCategory(EffectCategory.Adjustment)]
    public class ColorBalanceEffectPlugin
        : PaintDotNet.Effects.PropertyBasedEffect
	{
	#region Statics and help box

		public static string StaticName => "Color Balance";
        /// <summary>
        /// Creates a new Bitmap from the embedded resource on every access, so each caller owns its
        /// copy and must dispose it, as the help form does.
        /// </summary>
        public static System.Drawing.Image StaticIcon => new Bitmap(typeof(ColorBalanceEffectPlugin), "ColorBalance.png");
        public static string SubmenuName => null;
		/// <summary>
		/// Keys for the five settings, shared by the property collection, the UI controls and the
		/// token reads. Amount1 to Amount3 drive the red, green and blue axes, and Amount4 and
		/// Amount5 feed brightness and contrast.
		/// </summary>
		public enum PropertyNames
		{
			Amount1 = 0,
			Amount2 = 1,
			Amount3 = 2,
			Amount4 = 3,
			Amount5 = 4,
		}
		private System.Windows.Forms.RichTextBox rtb_HelpBox;
		private System.Windows.Forms.Button btn_HelpBoxOKButton;
		/// <summary>
		/// Copies of the token values, refreshed in OnSetRenderInfo and read per pixel by Render.
		/// </summary>
		private int Amount1;
		private int Amount2;
		private int Amount3;
		private int Amount4;
		private int Amount5;
		/// <summary>
		/// Nested built-in adjustment that performs the brightness/contrast pass into the
		/// destination before the color shifts. It is reconfigured on every OnSetRenderInfo and
		/// disposed in OnDispose.
		/// </summary>
		BrightnessAndContrastAdjustment contrastEffect = new BrightnessAndContrastAdjustment();
		PropertyCollection contrastProps;		
        public ColorBalanceEffectPlugin()
			: base(ColorBalanceEffectPlugin.StaticName, ColorBalanceEffectPlugin.StaticIcon, ColorBalanceEffectPlugin.SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
		{ 
            
		}

		private void rtb_LinkClicked(System.Object sender, System.Windows.Forms.LinkClickedEventArgs e)
		{
			// Clicking on a Url will launch it in an external browser.
			// ServiceProviderExtensions provides us with the GetService<T>() extension method
			this.Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
			this.btn_HelpBoxOKButton.Focus(); // Prevent user from pressing [Enter] again and re-opening URL.
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr GetModuleHandle(string lpModuleName);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);
		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// Looks up a string resource in a module that is already loaded. If the module is not
		/// loaded or the lookup yields no characters, defaultText is returned.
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
		/// Expects base64 text in which the first four bytes hold the uncompressed length as an
		/// Int32 in machine byte order, followed by GZip data. The result is decoded as UTF-8.
		/// </summary>
		public static string DecompressString(string compressedText)
		{
			byte[] gzBuffer = Convert.FromBase64String(compressedText);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				int msgLength = BitConverter.ToInt32(gzBuffer, 0);
				memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);

				byte[] buffer = new byte[msgLength];

				// Rewinds the stream so the GZip reader starts at the copied payload and not at
				// its end.
				memoryStream.Position = 0;
				using (System.IO.Compression.GZipStream decompressionStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Decompress))
				{
					int readCount = 0;
					// Read may return fewer bytes than requested, so this loops until the buffer
					// is full. If the stream ends early, the unfilled tail stays zero and still
					// goes into the string.
					while (readCount < buffer.Length)
					{
						int count = decompressionStream.Read(buffer, readCount, buffer.Length - readCount);
						if (count == 0)
						{
							// This indicates the end of the GZipStream; we will not get any more data.
							break;
						}
						readCount += count;
					}
				}

				return Encoding.UTF8.GetString(buffer);
			}
		}

		/// <summary>
		/// Builds and shows a modal help window for the manifest resource named helpContent, whose
		/// text DecompressString turns into RTF. The owner argument is not used.
		/// </summary>
		private void OnWindowHelpButtonClicked(System.Windows.Forms.IWin32Window owner, string helpContent)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			string rtfdoc = "";
			using (System.IO.Stream stream = assembly.GetManifestResourceStream(helpContent))
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					rtfdoc = reader.ReadToEnd();
				}
			}
			using (Form formTutorial = new Form())
			{
				formTutorial.SuspendLayout();
				formTutorial.AutoScaleDimensions = new SizeF(96.0f, 96.0f);
				formTutorial.AutoScaleMode = AutoScaleMode.Dpi;
				// The title suffix and the button caption come from user32 string resources,
				// falling back to the given English text.
				formTutorial.Text = ColorBalanceEffectPlugin.StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
				formTutorial.AutoSize = false;
				formTutorial.ClientSize = new System.Drawing.Size(564, 392);
				formTutorial.MinimumSize = new System.Drawing.Size(330, 282);
				formTutorial.FormBorderStyle = FormBorderStyle.Sizable;
				formTutorial.ShowInTaskbar = false;
				formTutorial.MinimizeBox = false;
				formTutorial.StartPosition = FormStartPosition.CenterParent;
				using Bitmap iconBitmap = (Bitmap)ColorBalanceEffectPlugin.StaticIcon;
				IntPtr hIcon = IntPtr.Zero;
				if (iconBitmap != null)
				{
					// StaticIcon builds a fresh bitmap here, and its HICON is handed straight to
					// the form's icon; both are released once the form has closed.
					hIcon = iconBitmap.GetHicon();
					formTutorial.Icon = Icon.FromHandle(hIcon);
				}
				else
				{
					formTutorial.ShowIcon = false;
				}

				// The button is stored in a field because rtb_LinkClicked moves focus to it.
				// DialogResult.Cancel closes the dialog when the button is pressed.
				this.btn_HelpBoxOKButton = new System.Windows.Forms.Button();
				btn_HelpBoxOKButton.AutoSize = true;
				btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
				btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
				btn_HelpBoxOKButton.Size = new System.Drawing.Size(84, 24); // 564-12-84
				btn_HelpBoxOKButton.Location = new System.Drawing.Point(472, 359); // 564-12-84, 392-12-22
				btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
				formTutorial.Controls.Add(btn_HelpBoxOKButton);

				rtb_HelpBox = new System.Windows.Forms.RichTextBox();
				rtb_HelpBox.Size = new System.Drawing.Size(564, 350); // 564, 392-12-24-12
				rtb_HelpBox.Location = new System.Drawing.Point(0, 0);
				rtb_HelpBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
				rtb_HelpBox.DetectUrls = true;
				rtb_HelpBox.WordWrap = true;
				rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
				rtb_HelpBox.BorderStyle = BorderStyle.None;
				rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
				rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(this.rtb_LinkClicked);
				rtb_HelpBox.ReadOnly = false;
				rtb_HelpBox.Rtf = DecompressString(rtfdoc);
				rtb_HelpBox.ReadOnly = true;
				formTutorial.Controls.Add(rtb_HelpBox);

				formTutorial.ResumeLayout();
				formTutorial.ShowDialog();
				// Runs only after ShowDialog returns. hIcon is still Zero when the bitmap was
				// null.
				DestroyIcon(hIcon);
			}
		}


		#endregion


		/// <summary>
		/// Every setting is an integer from -100 to 100 that defaults to 0. With all settings at 0,
		/// the color shifts add nothing and the brightness/contrast pass receives zeros.
		/// </summary>
		protected override PropertyCollection OnCreatePropertyCollection()
		{
			List<PaintDotNet.PropertySystem.Property> props = new List<PaintDotNet.PropertySystem.Property>();
			props.Add(new Int32Property(PropertyNames.Amount1, 0, -100, 100));
			props.Add(new Int32Property(PropertyNames.Amount2, 0, -100, 100));
			props.Add(new Int32Property(PropertyNames.Amount3, 0, -100, 100));
			props.Add(new Int32Property(PropertyNames.Amount4, 0, -100, 100));
			props.Add(new Int32Property(PropertyNames.Amount5, 0, -100, 100));
			return new PropertyCollection(props);
		}

		protected override PaintDotNet.IndirectUI.ControlInfo OnCreateConfigUI(PaintDotNet.PropertySystem.PropertyCollection props)
		{
			PaintDotNet.IndirectUI.ControlInfo configUI = PaintDotNet.Effects.PropertyBasedEffect.CreateDefaultConfigUI(props);

			// A positive Amount1 raises red and lowers green and blue in Render, so the slider
			// runs from cyan at -100 to red at +100. The padding spaces separate the two end
			// labels.
			configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Cyan                                                      Red");
			configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.SliderColors, new ColorBgra[]
			{
				ColorBgra.Cyan,
				ColorBgra.White,
				ColorBgra.Red
			});

			// Same pattern as Amount1, with green as the raised channel.
			configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "Magenta                                            Green");
			configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.SliderColors, new ColorBgra[]
			{
				ColorBgra.Magenta,
				ColorBgra.White,
				ColorBgra.Green
			});

			configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, "Yellow                                                  Blue");
			configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderColors, new ColorBgra[]
			{
				ColorBgra.Yellow,
				ColorBgra.White,
				ColorBgra.Blue
			});

			configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "Brightness / Contrast");
			configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.SliderColors, new ColorBgra[]
			{
				ColorBgra.Black,
				ColorBgra.White
			});

			// Amount5 becomes the contrast value in PreRender and is shown with an empty label.
			configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.DisplayName, "");
			return configUI;
		}

		/// <summary>
		/// Sets the dialog title, enables a callback-driven help button and names the embedded help
		/// resource in the namespace-qualified form that GetManifestResourceStream takes.
		/// </summary>
		protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
		{
			// Change the effect's window title
			props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Color Balance v5.2";
			// Add help button to effect UI
			props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
			// Name of the embedded help resource
			props[ControlInfoPropertyNames.WindowHelpContent].Value = "ColorBalanceEffect.ColorBalance.rtz";
			base.OnCustomizeConfigUIWindowProperties(props);
		}
		protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
		{
			// Fills the fields before PreRender, which reads Amount4 and Amount5.
			Amount1 = token.GetProperty<Int32Property>(PropertyNames.Amount1).Value;
			Amount2 = token.GetProperty<Int32Property>(PropertyNames.Amount2).Value;
			Amount3 = token.GetProperty<Int32Property>(PropertyNames.Amount3).Value;
			Amount4 = token.GetProperty<Int32Property>(PropertyNames.Amount4).Value;
			Amount5 = token.GetProperty<Int32Property>(PropertyNames.Amount5).Value;

			// Configures the nested adjustment with the same surfaces, so its output lands in dst
			// for Render to adjust.
			PreRender(dstArgs.Surface, srcArgs.Surface);

			base.OnSetRenderInfo(token, dstArgs, srcArgs);
		}
		protected override void OnRender(System.Drawing.Rectangle[] rois, int startIndex, int length)
		{
			if (length == 0) return;
			// Handles only rois[startIndex] through rois[startIndex + length - 1], so the host can
			// split the work across calls.
			for (int i = startIndex; i < startIndex + length; ++i)
			{
				Render(this.DstArgs.Surface, this.SrcArgs.Surface, rois[i]);
			}
		}
		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				// Nulling the field turns a repeated dispose into a no-op.
				if (this.contrastEffect != null)
				{
					this.contrastEffect.Dispose();
					this.contrastEffect = null;
				}
			}
			base.OnDispose(disposing);
		}

		/// <summary>
		/// Passes the host environment to the nested adjustment and builds its token from a fresh
		/// property collection. The adjustment needs SetRenderInfo before its Render is called.
		/// </summary>
		private void PreRender(Surface dst, Surface src)
		{
			this.contrastEffect.EnvironmentParameters = this.EnvironmentParameters;
			contrastProps = contrastEffect.CreatePropertyCollection();
			PropertyBasedEffectConfigToken contrastToken = new PropertyBasedEffectConfigToken(contrastProps);
			contrastToken.SetPropertyValue(BrightnessAndContrastAdjustment.PropertyNames.Brightness, Amount4);
			contrastToken.SetPropertyValue(BrightnessAndContrastAdjustment.PropertyNames.Contrast, Amount5);
			contrastEffect.SetRenderInfo(contrastToken, new RenderArgs(dst), new RenderArgs(src));
		}
		private unsafe void Render(Surface dst, Surface src, Rectangle rect)
		{
			// Writes this rectangle of src into dst with brightness/contrast applied, so the loop
			// below reads the adjusted pixels from dst, not from src.
			this.contrastEffect.Render(new Rectangle[] { rect }, 0, 1);
			for (int y = rect.Top; y < rect.Bottom; y++)
			{
				// Checked once per row, so a cancel stops work part-way through the rectangle.
				if (IsCancelRequested) return;
				// Unchecked pointer, so rect must lie inside dst. The pointer then advances one
				// pixel per column.
				ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);
				for (int x = rect.Left; x < rect.Right; x++)
				{
					// Reads the brightness/contrast result. FromBgraClamped below limits each
					// channel to 0..255 and carries alpha over unchanged.
					int r = dstPtr->R, g = dstPtr->G, b = dstPtr->B;
					// Each axis adds its amount to one channel and removes half of it from the
					// other two, with integer division truncating toward zero. Amount1 = 20 on
					// (100,100,100) gives r 120, g 90, b 90. Amount1 = -15 gives r 85, g 107, b
					// 107.
					r += Amount1; g -= Amount1 / 2; b -= Amount1 / 2;
					g += Amount2; r -= Amount2 / 2; b -= Amount2 / 2;
					b += Amount3; r -= Amount3 / 2; g -= Amount3 / 2;
					*dstPtr = ColorBgra.FromBgraClamped(b, g, r, dstPtr->A);
					dstPtr++;
				}
			}
		}
	}
}
