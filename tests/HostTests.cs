/*
 * Tests what the plug-in host shows of each effect apart from its rendering: the about information
 * read from an effect's type, the text listing of all effects, the printed settings dialog, and
 * the help window. Dialog creates a new effect by its display name for each call, gives it a 30x20
 * surface, the given selection and black and white as colours, prints its dialog and disposes it,
 * so each case starts from the effect's defaults. The help tests read the compressed help resource
 * named in the window properties and decode it with the effect's own DecompressString. They then
 * compare the decoded text with what the host prints to the same writer the shell service uses.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PluginHost;
using Xunit;

namespace Tests
{
    /// <summary>What the host shows of each plug-in besides its rendering: listing, dialog, help.</summary>
    public class HostTests
    {
        [Fact]
        public void ListingShowsEveryEffectWithItsAboutInfo()
        {
            IPluginSupportInfo flames = Host.SupportInfo(typeof(BurninateEffect.BurninateEffectPlugin));
            // The version is compared in full: new Version(5, 2) has Build and Revision of -1, so
            // it would not equal 5.2.0.0.
            Assert.Equal(("Kestrel", "Flames", new Version(5, 2, 0, 0), "https://flames.example/pdn"),
                (flames.Author, flames.DisplayName, flames.Version, flames.WebsiteUri.OriginalString));
            IPluginSupportInfo bevel = Host.SupportInfo(typeof(SelectionTools.BevelSelectionPlugin));
            Assert.Equal(("ElvoZa", "Selection Tools", "Copyright ©2022 by ElvoZa"), (bevel.Author, bevel.DisplayName, bevel.Copyright));

            StringWriter listing = new StringWriter();
            // UIScaleFactor.Current is static and shared by every test, so the finally block puts
            // it back to 1.0 even when List throws; otherwise later tests would run at 150%.
            UIScaleFactor.Current = new UIScaleFactor(1.5);
            try
            {
                Host.List(listing);
            }
            finally
            {
                UIScaleFactor.Current = new UIScaleFactor(1.0);
            }
            string[] lines = listing.ToString().Split('\n');
            // Each effect's listing line has two spaces and a bracket between its name and its
            // menu, so the name is the text before "  [". The names must appear in exactly this
            // order. Splitting on '\n' alone is enough, since the other checks only look at the
            // start of a line.
            Assert.Equal(new[] { "Flames", "Bevel Selection", "Blur Selection Edge", "Feather Selection", "Color Balance", "Meme Maker", "Transparency", "From File" },
                lines.Where(l => l.Contains("  [")).Select(l => l.Substring(0, l.IndexOf("  ["))));
            Assert.Contains(lines, l => l.StartsWith("Bevel Selection  [Effects > Selection]  icon 32x32  opens a dialog"));
            Assert.Contains(lines, l => l.StartsWith("Blur Selection Edge  [Effects > Selection]  icon 16x16  no dialog"));
            Assert.Contains(lines, l => l.StartsWith("Color Balance  [Adjustments]  icon 16x16"));
        }

        [Theory]
        [InlineData("Bevel Selection", "Warning: Entire canvas selected.")]
        [InlineData("Feather Selection", "Error: Entire canvas selected.")]
        public void WholeCanvasNoteShowsOnlyWhenEverythingIsSelected(string effectName, string note)
        {
            // An empty selection and a rectangle equal to the whole 30x20 surface from Dialog both
            // count as everything selected. A 10x10 rectangle inside the surface does not.
            Assert.Contains(note, Dialog(effectName, new Rectangle[0]));
            Assert.Contains(note, Dialog(effectName, new[] { new Rectangle(0, 0, 30, 20) }));
            Assert.DoesNotContain(note, Dialog(effectName, new[] { new Rectangle(2, 2, 10, 10) }));
        }

        [Theory]
        [InlineData("Transparency", "Amount3:", "Amount2=true")]
        [InlineData("Bevel Selection", "KeepAlpha:", "KeepImage=false")]
        public void RulesMakeAPropertyReadOnly(string effectName, string target, string setting)
        {
            // Finds the one dialog line that starts with the property's name and a colon. Single
            // throws if no line or more than one line matches.
            string Line(string dialog) => dialog.Split('\n').Single(l => l.StartsWith(target));
            Assert.DoesNotContain("read-only", Line(Dialog(effectName, new Rectangle[0])));
            // The setting is written as Name=value. After it is applied, the target's line must
            // end in "read-only", while with defaults it must not.
            Assert.EndsWith("read-only", Line(Dialog(effectName, new Rectangle[0], setting)).TrimEnd());
        }

        private static string Dialog(string effectName, Rectangle[] selection, params string[] settings)
        {
            StringWriter output = new StringWriter();
            using (PropertyBasedEffect effect = Host.CreateEffect(effectName))
            {
                // The environment is set before printing because what the dialog shows depends on
                // the selection, as the whole-canvas note shows.
                Host.SetEnvironment(effect, new Surface(new Size(30, 20)), selection, ColorBgra.Black, ColorBgra.White);
                Host.PrintDialog(effect, settings, output);
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("Flames")]
        [InlineData("Bevel Selection")]
        [InlineData("Feather Selection")]
        [InlineData("Color Balance")]
        [InlineData("Transparency")]
        [InlineData("From File")]
        public void HelpWindowShowsTheEffectsHelpAndSendsLinksToTheShell(string effectName)
        {
            StringWriter output = new StringWriter();
            using (PropertyBasedEffect effect = Host.CreateEffect(effectName))
            {
                // The WindowHelpContent value holds the name of the manifest resource that stores
                // the effect's compressed help.
                string resource = (string)Host.WindowProperties(effect)[ControlInfoPropertyNames.WindowHelpContent].Value;
                string site = Host.SupportInfo(effect.GetType()).WebsiteUri.OriginalString;
                string rtf;
                using (StreamReader reader = new StreamReader(effect.GetType().Assembly.GetManifestResourceStream(resource)))
                {
                    // DecompressString is found by reflection on the effect's type and invoked
                    // with a null target, which works only for a static method.
                    rtf = (string)effect.GetType().GetMethod("DecompressString").Invoke(null, new object[] { reader.ReadToEnd() });
                }
                Assert.StartsWith(@"{\rtf1", rtf);
                Assert.Contains(site, rtf);

                // The shell service writes to the same output, so a link the help opens shows up
                // as "shell: open" followed by the site.
                effect.Services = new Host.ShellService(output);
                Host.ShowHelp(effect, output);
                Assert.Contains($"window: {effectName} - Help", output.ToString());
                // The regex takes the text of the first bold group in the RTF; for a fragment {\b
                // Title} the group is Title. That text must appear as a whole RichTextBox line.
                Assert.Contains($"RichTextBox: {Regex.Match(rtf, @"\{\\b ([^}]*)\}").Groups[1].Value}\n", output.ToString());
                Assert.Contains("Button: OK", output.ToString());
                Assert.Contains($"shell: open {site}", output.ToString());
            }
        }

        [Fact]
        public void MemeMakerHelpIsPlainText()
        {
            StringWriter output = new StringWriter();
            using (PropertyBasedEffect effect = Host.CreateEffect("Meme Maker"))
            {
                // Services is left unset in this test, and ShowHelp is still expected to show the
                // plain-text help.
                Host.ShowHelp(effect, output);
            }
            Assert.Contains("Meme Maker v5.2\nCopyright ©2022 by ElvoZa", output.ToString());
            Assert.Contains("window: ElvoZa's Meme Maker v5.2", output.ToString());
        }
    }
}
