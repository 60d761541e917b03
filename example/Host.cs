// The host's part, in short: loads the six plug-in assemblies, lists their effects as the host's
// menus show them, prints what an effect's settings dialog is built from, opens its help as the ?
// button does, and renders it over the selection of a PNG.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PluginHost
{
    /// <summary>
    /// Runs the plug-in host from the command line: Main sorts the arguments, then either lists the
    /// effects or builds the named effect and prints its dialog, opens its help, or renders it into
    /// a PNG. The other methods are the steps Main chains.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// EffectTypes loads these by name with Assembly.Load, in this order. The order sets the
        /// order of the listing, and when two effects share a menu name, CreateEffect returns the
        /// one from the earlier assembly.
        /// </summary>
        public static readonly string[] PluginAssemblies =
            { "BurninateEffect", "SelectionTools", "ColorBalanceEffect", "MemeMakerEffect", "TransparencyEffect", "FillFromFileEffect" };

        /// <summary>
        /// Printed to standard error, with exit code 2, when the command is unknown or has too few
        /// positional arguments.
        /// </summary>
        private const string Usage = @"usage: PluginHost.exe list [--scale S]
       PluginHost.exe dialog ""Effect Name"" [image.png] [--select x,y,w,h]... [Name=value]...
       PluginHost.exe help ""Effect Name""
       PluginHost.exe render ""Effect Name"" in.png out.png [--select x,y,w,h]... [--primary #RRGGBB] [--secondary #RRGGBB] [Name=value]...";

        /// <summary>
        /// The help path opens Windows Forms windows, a MessageBox and a RichTextBox on this
        /// thread, and Windows Forms expects a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Any argument containing '=' that is not the value of a flag becomes a setting;
            // everything else is positional, with the command first.
            List<string> positional = new List<string>(), settings = new List<string>();
            List<Rectangle> selection = new List<Rectangle>();
            ColorBgra primary = ColorBgra.Black, secondary = ColorBgra.White;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--select":
                        // The next argument is consumed, so "--select 10,20,30,40" adds a
                        // rectangle at x 10, y 20 that is 30 wide and 40 high; repeated flags add
                        // more rectangles.
                        int[] r = args[++i].Split(',').Select(int.Parse).ToArray();
                        selection.Add(new Rectangle(r[0], r[1], r[2], r[3]));
                        break;
                    // ParseInt takes decimal or "#"-prefixed hex, so "#FF8000" gives 0xFF8000.
                    case "--primary": primary = ColorBgra.FromOpaqueInt32(ParseInt(args[++i])); break;
                    case "--secondary": secondary = ColorBgra.FromOpaqueInt32(ParseInt(args[++i])); break;
                    // Parsed with the invariant culture, so "1.5" works whatever the machine's
                    // locale.
                    case "--scale": UIScaleFactor.Current = new UIScaleFactor(double.Parse(args[++i], CultureInfo.InvariantCulture)); break;
                    default: (args[i].Contains("=") ? settings : positional).Add(args[i]); break;
                }
            }
            // "list" needs nothing more, so any other arguments are ignored for it.
            string command = positional.FirstOrDefault();
            if (command == "list")
            {
                List(Console.Out);
                return 0;
            }
            // dialog and help need a name after the command; render also needs an input and an
            // output path, four positionals in all.
            if (positional.Count < 2 || (command == "render" && positional.Count < 4) || !new[] { "dialog", "help", "render" }.Contains(command))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // CreateEffect throws ArgumentException for an unknown name, and that exception leaves
            // Main unhandled.
            using (PropertyBasedEffect effect = CreateEffect(positional[1]))
            {
                // Set before help runs, so a link the effect opens reaches ShellService, which
                // prints the address.
                effect.Services = new ShellService(Console.Out);
                if (command == "help")
                {
                    ShowHelp(effect, Console.Out);
                    return 0;
                }
                // "dialog" may omit the image; it then gets a blank 800x600 surface, so the
                // selection defaults to that size.
                Surface source = positional.Count > 2 ? Load(positional[2]) : new Surface(new Size(800, 600));
                // Must run before Render, which reads the selection from EnvironmentParameters.
                SetEnvironment(effect, source, selection.ToArray(), primary, secondary);
                if (command == "dialog")
                {
                    PrintDialog(effect, settings, Console.Out);
                    return 0;
                }
                // positional[3] is the output path.
                Save(Render(effect, source, settings), positional[3]);
                Console.WriteLine($"{effect.Name}: wrote {positional[3]}");
                return 0;
            }
        }

        /// <summary>
        /// Keeps the exported, non-abstract types that derive from PropertyBasedEffect.
        /// Assembly.Load throws if a listed assembly cannot be found.
        /// </summary>
        public static IEnumerable<Type> EffectTypes() =>
            PluginAssemblies.Select(Assembly.Load).SelectMany(a => a.GetExportedTypes())
                .Where(t => typeof(PropertyBasedEffect).IsAssignableFrom(t) && !t.IsAbstract);

        /// <summary>The effect listed under this menu name.</summary>
        public static PropertyBasedEffect CreateEffect(string menuName)
        {
            // The name is known only from an instance, so each type is constructed in turn.
            // Non-matches are disposed, and the caller owns the match.
            foreach (Type type in EffectTypes())
            {
                PropertyBasedEffect effect = (PropertyBasedEffect)Activator.CreateInstance(type);
                if (effect.Name == menuName)
                {
                    return effect;
                }
                effect.Dispose();
            }
            throw new ArgumentException($"no effect named \"{menuName}\"");
        }

        /// <summary>The about information, from the type that the plug-in's attribute names.</summary>
        public static IPluginSupportInfo SupportInfo(Type effectType) =>
            (IPluginSupportInfo)Activator.CreateInstance(effectType.GetCustomAttribute<PluginSupportInfoAttribute>().PluginSupportInfoProvider);

        /// <summary>
        /// Writes two lines per effect: its menu entry, then its about information.
        /// </summary>
        public static void List(TextWriter output)
        {
            foreach (Type type in EffectTypes())
            {
                using (PropertyBasedEffect effect = (PropertyBasedEffect)Activator.CreateInstance(type))
                {
                    // A type without the category attribute is listed under Effects.
                    EffectCategory category = type.GetCustomAttribute<EffectCategoryAttribute>()?.Category ?? EffectCategory.Effect;
                    string menu = category == EffectCategory.Adjustment ? "Adjustments" : "Effects";
                    // Only the Configurable flag decides whether an effect opens a dialog.
                    bool dialog = (effect.Options.Flags & EffectFlags.Configurable) != 0;
                    // A submenu name of "Render" gives "[Effects > Render]"; with a null submenu
                    // only the menu appears.
                    output.WriteLine($"{effect.Name}  [{menu}{(effect.SubMenuName == null ? "" : " > " + effect.SubMenuName)}]  "
                        + $"icon {effect.Image.Width}x{effect.Image.Height}  {(dialog ? "opens a dialog" : "no dialog")}  ({type.FullName})");
                    // The support information comes from a separate type named by the attribute,
                    // not from the effect itself.
                    IPluginSupportInfo info = SupportInfo(type);
                    output.WriteLine($"  about \"{type.GetCustomAttribute<PluginSupportInfoAttribute>().DisplayName}\": Author {info.Author}; "
                        + $"Copyright {info.Copyright}; DisplayName {info.DisplayName}; Version {info.Version}; WebsiteUri {info.WebsiteUri}");
                }
            }
        }

        /// <summary>The colours, the picture and the selection, within the canvas (all of it when none is given).</summary>
        public static void SetEnvironment(Effect effect, Surface source, Rectangle[] selection, ColorBgra primary, ColorBgra secondary)
        {
            // Each rectangle is clipped to the canvas, so 700,500,200,200 on an 800x600 picture
            // becomes 700,500,100,100; with no rectangles the whole canvas is selected.
            PdnRegion region = new PdnRegion(selection.Length > 0 ? selection.Select(r => Rectangle.Intersect(r, source.Bounds)) : new[] { source.Bounds });
            effect.EnvironmentParameters = new EffectEnvironmentParameters(primary, secondary, source, region);
        }

        /// <summary>Sets Name=value: numbers, true/false, text, enum options by name, vectors as x,y.</summary>
        public static void SetValue(PropertyCollection props, string setting)
        {
            // The split is at the first '=', so "Text=a=b" sets Text to "a=b".
            int split = setting.IndexOf('=');
            Property property = props[setting.Substring(0, split)];
            string text = setting.Substring(split + 1);
            switch (property)
            {
                // Uses ParseInt, so hex with '#' is accepted here too.
                case Int32Property _: property.Value = ParseInt(text); break;
                case DoubleProperty _: property.Value = double.Parse(text, CultureInfo.InvariantCulture); break;
                case BooleanProperty _: property.Value = bool.Parse(text); break;
                case StaticListChoiceProperty list:
                    // Choices are matched by their ToString text. On no match the exception lists
                    // every choice, so the caller can see the valid spellings.
                    property.Value = list.ValueChoices.FirstOrDefault(c => c.ToString() == text)
                        ?? throw new ArgumentException($"{property.Name} has no option {text}: {string.Join(", ", list.ValueChoices)}");
                    break;
                case DoubleVectorProperty _:
                    // "0.5,-0.25" becomes the pair (0.5, -0.25); both parts use the invariant
                    // culture.
                    double[] xy = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    property.Value = Pair.Create(xy[0], xy[1]);
                    break;
                // Any other property type receives the raw string.
                default: property.Value = text; break;
            }
        }

        /// <summary>
        /// "#1F" gives 31 and "-5" gives -5.
        /// </summary>
        private static int ParseInt(string text) => text.StartsWith("#") ? Convert.ToInt32(text.Substring(1), 16) : int.Parse(text);

        /// <summary>
        /// Renders as the host does: the settings into a token, SetRenderInfo once, then Render
        /// over the selection cut into bands; only the selection takes the result.
        /// </summary>
        public static Surface Render(PropertyBasedEffect effect, Surface source, IEnumerable<string> settings)
        {
            // The settings go onto a fresh collection of the effect's defaults, so a property not
            // named on the command line keeps its default.
            PropertyCollection props = effect.CreatePropertyCollection();
            foreach (string setting in settings)
            {
                SetValue(props, setting);
            }
            // Both start as copies of the source. The effect writes into dst, and result receives
            // only the selected part of dst.
            Surface dst = new Surface(source.Size), result = new Surface(source.Size);
            dst.CopySurface(source, Point.Empty, source.Bounds);
            result.CopySurface(source, Point.Empty, source.Bounds);
            // The selection region as rectangles; these are both the units that are banded and the
            // areas copied back.
            Rectangle[] scans = effect.EnvironmentParameters.GetSelectionAsPdnRegion().GetRegionScansInt();
            // Each scan is cut into bands 32 rows high. A scan 70 rows high gives (70+31)/32 = 3
            // bands of 32, 32 and 6 rows, the last trimmed by the intersection.
            Rectangle[] rois = scans.SelectMany(s => Enumerable.Range(0, (s.Height + 31) / 32)
                .Select(band => Rectangle.Intersect(s, new Rectangle(s.X, s.Y + (band * 32), s.Width, 32)))).ToArray();
            // Called once before any Render call, as the effect expects. The argument order is
            // destination first, then source.
            effect.SetRenderInfo(new PropertyBasedEffectConfigToken(props), new RenderArgs(dst), new RenderArgs(source));
            // Renders one rectangle per call, in band order.
            for (int i = 0; i < rois.Length; i++)
            {
                effect.Render(rois, i, 1);
            }
            // Anything the effect wrote into dst outside the scans never reaches result.
            foreach (Rectangle scan in scans)
            {
                result.CopySurface(dst, scan.Location, scan);
            }
            // Only the scratch surface is disposed here. The caller owns result and still owns
            // source.
            dst.Dispose();
            return result;
        }

        /// <summary>The settings window's title and help, as the effect customizes them.</summary>
        public static PropertyCollection WindowProperties(PropertyBasedEffect effect)
        {
            // The values the window has before the effect customizes them: the effect's name as
            // title, no help and empty help text.
            PropertyCollection window = new PropertyCollection(new Property[]
            {
                new StringProperty(ControlInfoPropertyNames.WindowTitle, effect.Name),
                StaticListChoiceProperty.CreateForEnum(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None, false),
                new StringProperty(ControlInfoPropertyNames.WindowHelpContent, ""),
            });
            // OnCustomizeConfigUIWindowProperties is protected, so it is reached by reflection;
            // the call still runs the effect's override.
            CallEffect(effect, "OnCustomizeConfigUIWindowProperties", window);
            return window;
        }

        /// <summary>What the settings dialog is built from: properties, their controls, the window.</summary>
        public static void PrintDialog(PropertyBasedEffect effect, IEnumerable<string> settings, TextWriter output)
        {
            PropertyCollection props = effect.CreatePropertyCollection();
            // The controls are built before the settings are applied, and the settings then change
            // this same collection.
            ControlInfo configUI = (ControlInfo)CallEffect(effect, "OnCreateConfigUI", props);
            foreach (string setting in settings)
            {
                SetValue(props, setting);
            }
            foreach (PropertyControlInfo control in configUI.Controls)
            {
                Property p = control.Property;
                // Builds the range text by property type: min..max for numbers, min and max
                // vectors for vectors, and the choices joined by " | " for lists.
                string range = p is Int32Property i ? $"{i.MinValue}..{i.MaxValue}"
                    : p is DoubleProperty d ? $"{d.MinValue}..{d.MaxValue}"
                    : p is DoubleVectorProperty v ? $"({v.MinValues})..({v.MaxValues})"
                    : p is StaticListChoiceProperty l ? string.Join(" | ", l.ValueChoices) : "";
                output.WriteLine($"{p.Name}: {p.GetType().Name} = {Show(p.Value)} (default {Show(p.DefaultValue)}) {range}{(p.ReadOnly ? " read-only" : "")}");
                output.WriteLine($"  control: {control.ControlType}");
                foreach (KeyValuePair<ControlInfoPropertyNames, object> value in control.ControlValues)
                {
                    output.WriteLine($"  {value.Key}: {Show(value.Value)}");
                }
                foreach (KeyValuePair<object, string> option in control.ValueDisplayNames)
                {
                    output.WriteLine($"  option {option.Key}: {option.Value}");
                }
            }
            // The window's title and help settings are printed after all the controls.
            foreach (Property p in WindowProperties(effect))
            {
                output.WriteLine($"{p.Name}: {Show(p.Value)}");
            }
        }

        /// <summary>
        /// Strings are tested before IEnumerable because a string is itself enumerable. A nested
        /// list prints recursively, so new[] { "a", "b" } becomes ["a", "b"].
        /// </summary>
        private static string Show(object value) =>
            value is string s ? "\"" + s.Replace("\n", "\\n") + "\""
            : value is System.Collections.IEnumerable list ? "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]"
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Does what the host's ? button does. While the window is open, writes what it shows,
        /// clicks its first link as a reader would, and closes it.
        /// </summary>
        public static void ShowHelp(PropertyBasedEffect effect, TextWriter output)
        {
            PropertyCollection window = WindowProperties(effect);
            string content = (string)window[ControlInfoPropertyNames.WindowHelpContent].Value;
            // A Windows Forms timer ticks on this thread's message loop, which keeps running while
            // a modal window opened below is open. That lets the tick handler inspect the window.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Polls every 200 ms and takes the most recently opened form as the help
                    // window.
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (form == null)
                    {
                        return;
                    }
                    // Stopped first so that only one tick handles the window.
                    timer.Stop();
                    output.WriteLine($"window: {form.Text}");
                    foreach (Control control in form.Controls)
                    {
                        output.WriteLine($"{control.GetType().Name}: {control.Text}");
                    }
                    RichTextBox box = form.Controls.OfType<RichTextBox>().FirstOrDefault();
                    // Finds the first http or https address in the text box; with no box the
                    // search runs on "" and fails.
                    Match link = Regex.Match(box?.Text ?? "", @"https?://\S+");
                    if (link.Success)
                    {
                        // Invoking the protected OnLinkClicked raises LinkClicked as a real click
                        // would, so the effect's own link handler runs.
                        typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(box, new object[] { new LinkClickedEventArgs(link.Value) });
                    }
                    // Closing the window ends its modal loop, which returns control to the call in
                    // the switch below.
                    form.Close();
                };
                timer.Start();
                // With the help type None, nothing is opened and the timer is disposed without
                // firing.
                switch ((WindowHelpContentType)window[ControlInfoPropertyNames.WindowHelpContentType].Value)
                {
                    case WindowHelpContentType.CustomViaCallback:
                        // Looked up on the effect's own type, with an exact (IWin32Window, string)
                        // signature; the owner passed in is null.
                        effect.GetType().GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic, null,
                            new[] { typeof(IWin32Window), typeof(string) }, null).Invoke(effect, new object[] { null, content });
                        break;
                    case WindowHelpContentType.PlainText:
                        output.WriteLine(content);
                        // The window title setting is also the message box caption.
                        MessageBox.Show(content, (string)window[ControlInfoPropertyNames.WindowTitle].Value);
                        break;
                }
            }
        }

        /// <summary>
        /// The method must be declared on PropertyBasedEffect and take one PropertyCollection. The
        /// method's result is returned, which is null for void methods.
        /// </summary>
        private static object CallEffect(PropertyBasedEffect effect, string method, PropertyCollection props) =>
            typeof(PropertyBasedEffect).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(effect, new object[] { props });

        public static Surface Load(string path)
        {
            // The bitmap is disposed on return, which releases the image file.
            using (Bitmap bitmap = new Bitmap(path))
            {
                return Surface.CopyFromBitmap(bitmap);
            }
        }

        /// <summary>
        /// Unsafe because rows are copied through raw pointers.
        /// </summary>
        public static unsafe void Save(Surface surface, string path)
        {
            using (Bitmap bitmap = new Bitmap(surface.Width, surface.Height, PixelFormat.Format32bppArgb))
            {
                // Locks the whole bitmap as 32-bit ARGB, whose bytes are stored B, G, R, A in the
                // same order as the surface's pixels, so rows copy unchanged.
                BitmapData data = bitmap.LockBits(surface.Bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < surface.Height; y++)
                {
                    // Copies Width×4 bytes per row, 12 for a width of 3. Each destination row
                    // starts at a multiple of Stride, which may include padding past the pixels.
                    Buffer.MemoryCopy(surface.GetPointPointerUnchecked(0, y), (byte*)data.Scan0 + (y * data.Stride), data.Stride, surface.Width * 4);
                }
                // The bits are unlocked before saving, so the PNG receives the copied pixels.
                bitmap.UnlockBits(data);
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>The host's shell: no browser here, so it prints the address it is asked to open.</summary>
        public sealed class ShellService : IShellService, IServiceProvider
        {
            /// <summary>
            /// Shared with Main's console output, so shell requests appear inline with the other
            /// output.
            /// </summary>
            private readonly TextWriter output;

            public ShellService(TextWriter output) { this.output = output; }

            /// <summary>
            /// Prints the address in place of opening a browser.
            /// </summary>
            public void LaunchUrl(IWin32Window owner, string url) => output.WriteLine($"shell: open {url}");

            /// <summary>
            /// Only a request for IShellService resolves, to this object; any other type gets null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType == typeof(IShellService) ? this : null;
        }
    }
}
