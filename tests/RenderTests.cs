/*
 * Each test class checks one effect by rendering small made-up surfaces through Pictures.Render
 * and comparing single pixels, rows or whole pictures with the source or with fixed values.
 * Settings go in as "name=value" strings, and the colour overload sets primary and secondary.
 * FromFileTests writes a PNG to a temporary file in its constructor and deletes it in Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using PaintDotNet;
using PluginHost;
using Xunit;
using static Tests.Pictures;

namespace Tests
{
    /// <summary>Part 1: Flames.</summary>
    public class FlamesTests
    {
        [Theory]
        [InlineData("Amount4Option1", false, true)]
        [InlineData("Amount4Option2", true, true)]
        [InlineData("Amount4Option3", false, false)]
        [InlineData("Amount4Option4", true, false)]
        public void StylesTintAsFlamesAndTakeAlphaFromBrightness(string style, bool transparent, bool flames)
        {
            // Vertical grey ramp: y*255/47 gives 0 at row 0 and 255 at row 47, for example 10 at
            // row 2 and 244 at row 45.
            Surface gradient = Make(48, 48, (x, y) => Grey((byte)(y * 255 / 47)));
            Surface result = Render("Flames", gradient, null, "Amount4=" + style, "Amount3=7");
            // Flattens all 48x48 = 2304 result pixels row by row for the Assert.All checks.
            ColorBgra[] pixels = (from y in Enumerable.Range(0, 48) from x in Enumerable.Range(0, 48) select result[x, y]).ToArray();
            if (transparent)
            {
                // Alpha comes from brightness: the dark top is more see-through than the bright
                // bottom, and the colour is kept at full value.
                Assert.True(Enumerable.Range(0, 48).Average(x => result[x, 2].A) < Enumerable.Range(0, 48).Average(x => result[x, 45].A));
                // In the transparent styles the brightest channel of every pixel must be exactly
                // 255.
                Assert.All(pixels, p => Assert.Equal(255, Math.Max(p.R, Math.Max(p.G, p.B))));
            }
            else
            {
                Assert.All(pixels, p => Assert.Equal(255, p.A));
            }
            if (flames)
            {
                // Flame styles keep red ≥ green ≥ blue, and the next check requires at least one
                // pixel that is not grey.
                Assert.All(pixels, p => Assert.True(p.R >= p.G && p.G >= p.B, p.ToString()));
                Assert.Contains(pixels, p => p.R > p.B);
            }
            else
            {
                // Non-flame styles must leave every pixel grey.
                Assert.All(pixels, p => Assert.True(p.R == p.G && p.G == p.B, p.ToString()));
            }
        }
    }

    /// <summary>Part 2: Bevel Selection, Blur Selection Edge, Feather Selection.</summary>
    public class SelectionToolsTests
    {
        /// <summary>
        /// Covers x 8..47 and y 8..37, leaving untouched border on the 64x48 canvas.
        /// </summary>
        private static readonly Rectangle[] Box = { new Rectangle(8, 8, 40, 30) };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BevelLightsOneSideAndShadesTheOther(bool alternateDirection)
        {
            Surface grey = Make(64, 48, (x, y) => Grey(128));
            Surface result = Render("Bevel Selection", grey, Box, "Direction=" + alternateDirection);
            // Top edge lit and bottom edge shaded either way; left and right swap with the direction.
            Assert.True(result[28, 9].R > 128);
            Assert.True(result[28, 36].R < 128);
            // Column 9 is just inside the left edge and column 46 just inside the right edge
            // (8+40-2).
            Assert.Equal(!alternateDirection, result[9, 22].R > 128);
            Assert.Equal(alternateDirection, result[46, 22].R > 128);
            // The box centre and a point outside the box must both match the source exactly.
            Assert.Equal(grey[28, 22], result[28, 22]);
            Assert.Equal(grey[4, 4], result[4, 4]);
            // Beside the right image edge the bottom is still shaded.
            Surface toEdge = Render("Bevel Selection", grey, new[] { new Rectangle(8, 8, 56, 30) }, "Direction=" + alternateDirection);
            // This box runs to x = 63, the last column, so x = 61 sits next to the image edge.
            Assert.True(toEdge[61, 36].R < 128);
        }

        [Fact]
        public void BevelKeepsImageAndAlphaOnlyWhenAsked()
        {
            Surface halfSeen = Make(64, 48, (x, y) => Grey(128, 128));
            // By default the source alpha of 128 is kept on the bevel.
            Assert.Equal(128, Render("Bevel Selection", halfSeen, Box)[9, 22].A);
            Assert.True(Render("Bevel Selection", halfSeen, Box, "KeepAlpha=false")[9, 22].A > 128);
            // With KeepImage=false the interior turns fully transparent and the lit left edge
            // becomes pure white in red.
            Surface bevelOnly = Render("Bevel Selection", halfSeen, Box, "KeepImage=false");
            Assert.Equal(0, bevelOnly[28, 22].A);
            Assert.Equal(255, bevelOnly[9, 22].R);
        }

        [Fact]
        public void BlurSelectionEdgeBlursOnlyTheBorder()
        {
            // Checkerboard: (x+y)%2*255 alternates 0 and 255 between neighbouring pixels.
            Surface checks = Make(32, 32, (x, y) => Grey((byte)((x + y) % 2 * 255)));
            Surface result = Render("Blur Selection Edge", checks, new[] { new Rectangle(8, 8, 16, 16) });
            // Inner points, including (9,9), stay as they were, while (8,13) on the box's left
            // edge must change to a mixed value between 1 and 254.
            Assert.Equal(checks[14, 13], result[14, 13]);
            Assert.Equal(checks[9, 9], result[9, 9]);
            Assert.NotEqual(checks[8, 13], result[8, 13]);
            Assert.InRange(result[8, 13].R, 1, 254);
            Assert.Equal(checks[4, 4], result[4, 4]);
        }

        [Fact]
        public void FeatherFadesAlphaTowardTheEdge()
        {
            Surface grey = Make(64, 48, (x, y) => Grey(128));
            Surface result = Render("Feather Selection", grey, Box, "Amount1=4");
            // Alpha along y = 22 from the box's left edge (x = 8) inward to x = 19.
            byte[] row = Enumerable.Range(8, 12).Select(x => result[x, 22].A).ToArray();
            Assert.True(row[0] < 64, string.Join(",", row));
            // Comparing with a sorted copy proves the alpha never drops as it moves inward.
            Assert.Equal(row.OrderBy(a => a), row);
            Assert.Equal(255, result[28, 22].A);
            Assert.Equal(grey[4, 4], result[4, 4]);
        }

        [Fact]
        public void FeatherCombinesOrReplacesAlpha()
        {
            // Alpha is 0 left of x = 20 and 100 from there on.
            Surface halfSeen = Make(64, 48, (x, y) => Grey(128, (byte)(x < 20 ? 0 : 100)));
            // By default the centre keeps its 100 alpha.
            Assert.Equal(100, Render("Feather Selection", halfSeen, Box, "Amount1=2")[28, 22].A);
            // With Amount2=false the test expects 255 at the centre and 0 at x = 16.
            Surface replaced = Render("Feather Selection", halfSeen, Box, "Amount1=2", "Amount2=false");
            Assert.Equal(255, replaced[28, 22].A);
            Assert.Equal(0, replaced[16, 22].A);
        }
    }

    /// <summary>Part 3: Color Balance.</summary>
    public class ColorBalanceTests
    {
        /// <summary>
        /// On grey 128 a slider of 50 adds 50 to its channel and takes 25 from the other two:
        /// 128+50 = 178 and 128-25 = 103; -50 on green gives 78 with 153 for the others.
        /// </summary>
        [Theory]
        [InlineData("Amount1=50", 178, 103, 103)]
        [InlineData("Amount2=-50", 153, 78, 153)]
        [InlineData("Amount3=50", 103, 103, 178)]
        public void SlidersShiftOneChannelAgainstTheOtherTwo(string setting, int r, int g, int b)
        {
            ColorBgra result = Render("Color Balance", Make(4, 4, (x, y) => Grey(128)), null, setting)[1, 1];
            Assert.Equal((r, g, b, 255), (result.R, result.G, result.B, (int)result.A));
        }

        [Fact]
        public void BrightnessComesBeforeTheShift()
        {
            // Green above 103 shows the brightness was raised first, and the red-green gap stays
            // 50+25 = 75.
            ColorBgra result = Render("Color Balance", Make(4, 4, (x, y) => Grey(128)), null, "Amount1=50", "Amount4=40")[1, 1];
            Assert.True(result.G > 103);
            Assert.Equal(75, result.R - result.G);
        }
    }

    /// <summary>Part 4: Meme Maker.</summary>
    public class MemeMakerTests
    {
        /// <summary>
        /// Covers x 10..109 and y 10..69 on the 120x80 canvas.
        /// </summary>
        private static readonly Rectangle[] Box = { new Rectangle(10, 10, 100, 60) };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CaptionsChangeOnlyTheSelection(bool shadow)
        {
            Surface grey = Make(120, 80, (x, y) => Grey(128));
            // Top and bottom captions both at size 20, with the shadow option switched per case.
            Surface result = Render("Meme Maker", grey, Box, "Amount1=top", "Amount3=bottom", "Amount2=20", "Amount4=20", "Amount9=" + shadow);
            bool Changed(int x, int y) => !grey[x, y].Equals(result[x, y]);
            // Row 20 must change for the top caption and row 52 for the bottom caption.
            Assert.Contains(true, Enumerable.Range(10, 100).Select(x => Changed(x, 20)));
            Assert.Contains(true, Enumerable.Range(10, 100).Select(x => Changed(x, 52)));
            // Every pixel outside the box must equal the source.
            Assert.All(from y in Enumerable.Range(0, 80) from x in Enumerable.Range(0, 120) where !Box[0].Contains(x, y) select Changed(x, y), Assert.False);
        }

        /// <summary>
        /// Without colours letters are white, or black when swapped; with colours (primary red,
        /// secondary blue) they are blue, or red when swapped.
        /// </summary>
        [Theory]
        [InlineData(false, false, 255, 255, 255)]
        [InlineData(false, true, 0, 0, 0)]
        [InlineData(true, false, 0, 0, 255)]
        [InlineData(true, true, 255, 0, 0)]
        public void LettersTakeWhiteBlackOrTheChosenColours(bool useColours, bool swap, int r, int g, int b)
        {
            Surface grey = Make(120, 80, (x, y) => Grey(128));
            Surface result = Render("Meme Maker", grey, Box, ColorBgra.Red, ColorBgra.Blue,
                "Amount1=MEME", "Amount2=40", "Amount7=" + useColours, "Amount8=" + swap);
            // Counts box pixels that exactly match the expected colour; FromBgra takes blue first,
            // so the expected r, g and b are reversed here.
            int fill = (from y in Enumerable.Range(10, 60) from x in Enumerable.Range(10, 100)
                        where result[x, y].Equals(ColorBgra.FromBgra((byte)b, (byte)g, (byte)r, 255)) select x).Count();
            Assert.True(fill > 20, $"{fill} letter pixels");
        }
    }

    /// <summary>Part 5: Transparency.</summary>
    public class TransparencyTests
    {
        /// <summary>
        /// Columns are source alpha, expected alpha, whether the colour becomes the secondary
        /// colour, then settings: 200-50 = 100, 100+100 is held at 255, and +40 on 0 gives 102 (40%
        /// of 255). With Amount2 a zero alpha stays 0 and keeps its colour even with Amount3, while
        /// Amount3 alone gives zero-alpha pixels the secondary green.
        /// </summary>
        [Theory]
        [InlineData(200, 100, false, "Amount1=-50")]
        [InlineData(100, 255, false, "Amount1=100")]
        [InlineData(0, 102, false, "Amount1=40")]
        [InlineData(0, 0, false, "Amount1=40", "Amount2=true")]
        [InlineData(0, 0, true, "Amount1=-40", "Amount3=true")]
        [InlineData(0, 102, true, "Amount1=40", "Amount3=true")]
        [InlineData(0, 0, false, "Amount1=40", "Amount3=true", "Amount2=true")]
        public void AlphaRisesOrFallsAndTransparentPixelsFollowTheChecks(int alpha, int expected, bool secondary, params string[] settings)
        {
            Surface source = Make(4, 4, (x, y) => ColorBgra.FromBgra(10, 20, 30, (byte)alpha));
            ColorBgra result = Render("Transparency", source, null, ColorBgra.Black, ColorBgra.Green, settings)[2, 2];
            Assert.Equal(expected, result.A);
            // Setting alpha to 0 on both sides compares only the colour channels.
            Assert.Equal(secondary ? ColorBgra.Green.NewAlpha(0) : source[2, 2].NewAlpha(0), result.NewAlpha(0));
        }
    }

    /// <summary>Part 6: From File.</summary>
    public class FromFileTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID name gives each test instance its own file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        /// <summary>
        /// Blue x*60, green y*100 and red 200 make every one of the 12 pixels distinct.
        /// </summary>
        private readonly Surface picture = Make(4, 3, (x, y) => ColorBgra.FromBgra((byte)(x * 60), (byte)(y * 100), 200, 255));
        private readonly Surface canvas = Make(12, 9, (x, y) => Grey(128));

        /// <summary>
        /// xUnit builds a new instance for each test, so every test saves and then deletes its own
        /// file.
        /// </summary>
        public FromFileTests() => Host.Save(picture, file);

        public void Dispose() => File.Delete(file);

        [Fact]
        public void OneCopyOfTheFileAndTransparentBeyondIt()
        {
            Surface result = Render("From File", canvas, null, "Amount1=" + file);
            // The top-left 4x3 block must equal the file, and (6,5) beyond it must be transparent.
            Assert.All(from y in Enumerable.Range(0, 3) from x in Enumerable.Range(0, 4) select (x, y), p => Assert.Equal(picture[p.x, p.y], result[p.x, p.y]));
            Assert.Equal(0, result[6, 5].A);
        }

        /// <summary>
        /// Option2 repeats, (5,4) → (5%4, 4%3) = (1,1); Option3 mirrors across, so x = 4 maps to 3;
        /// Option4 mirrors down, so y = 3 maps to 2; Option5 mirrors both ways.
        /// </summary>
        [Theory]
        [InlineData("Amount5Option2", 5, 4, 1, 1)]
        [InlineData("Amount5Option3", 4, 1, 3, 1)]
        [InlineData("Amount5Option4", 1, 3, 1, 2)]
        [InlineData("Amount5Option5", 4, 3, 3, 2)]
        public void TilesRepeatOrMirrorTheFile(string mode, int x, int y, int fileX, int fileY)
        {
            Surface result = Render("From File", canvas, null, "Amount1=" + file, "Amount5=" + mode);
            Assert.Equal(picture[fileX, fileY], result[x, y]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NearestNeighbourKeepsTheFilesPixelsWhenZoomed(bool nearest)
        {
            // At zoom 2, row 2 for x 0..5 holds only the file's own colours exactly when
            // nearest-neighbour is on.
            Surface result = Render("From File", canvas, null, "Amount1=" + file, "Amount3=2", "Amount4=" + nearest);
            ColorBgra[] filePixels = (from y in Enumerable.Range(0, 3) from x in Enumerable.Range(0, 4) select picture[x, y]).ToArray();
            Assert.Equal(nearest, Enumerable.Range(0, 6).All(x => filePixels.Contains(result[x, 2])));
        }

        [Fact]
        public void AnUnreadableFileLeavesTheSource()
        {
            // Overwrites the saved PNG with text so it can no longer be read as a picture.
            File.WriteAllText(file, "not a picture");
            Surface result = Render("From File", canvas, new[] { new Rectangle(2, 2, 6, 4) }, "Amount1=" + file);
            // Pixels inside and outside the selection must both be left as in the canvas.
            Assert.Equal(canvas[3, 3], result[3, 3]);
            Assert.Equal(canvas[0, 0], result[0, 0]);
        }
    }
}
