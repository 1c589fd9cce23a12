/*
 * Checks the converter from the outside. Each test opens an Img2CPCRun, whose temporary folder is
 * deleted when the using block ends, and draws tiny images from palette pen indices. It then runs
 * the built program with command-line switches and reads the files it writes as text with "\n"
 * line endings. The assertions compare exact assembly fragments, so any change to spacing, label
 * names or number formatting in the generator breaks them. The flipTable helper at the end pulls
 * the flip lookup table out of gfx.h for the two flip tests.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Xunit;

namespace Img2CPC.Tests
{
    // Each test runs Img2CPC.exe on images it draws.
    public class ProgramTests
    {
        #region One test per feature

        [Fact]
        public void ConvertsEachImageFound()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // The pens run row by row, so 4 pens at width 4 make a 4x1 image. In mode 0 that
                // packs into 2 bytes, hence the header "defb $2, $01" (bytes wide, rows high).
                run.Draw("hero.png", 4, 1, 0, 2, 3);
                run.Draw("ball.png", 2, 3, 1);

                // The pattern reaches the program as a quoted argument with no shell in between,
                // so the program must expand "*.png" itself to find both images.
                string output = run.Run("*.png");

                Assert.Contains("hero.png", output);
                Assert.Contains("ball.png", output);
                string gfx = run.Read("gfx.h");
                Assert.Contains("extern unsigned char hero_DATA[];\n", gfx);
                Assert.Contains("extern unsigned char ball_DATA[];\n", gfx);
                // The order in which the wildcard yields files is not fixed, so the regex accepts
                // the tiles list in either order.
                Assert.Matches(@"unsigned char \*tiles \[\] = {\n\t(hero_DATA, ball_DATA|ball_DATA, hero_DATA)\n\t\t};", gfx);
                Assert.Contains("#asm\n; Data from file hero.png (4x1)... Mode 0.\n._hero\ndefb $2, $01\n._hero_DATA\ndefb $80, $4C\n#endasm\n", gfx);
                Assert.Contains("._ball\ndefb $1, $01\n._ball_DATA\ndefb $C8\n#endasm\n", gfx);
                Assert.Contains("1 -> R: 255, G: 255, B: 0\n", run.Read("palette.txt"));
            }
        }

        [Theory]
        [InlineData("0", "defb $4, $01\n._row_DATA\ndefb $84, $D8, $48, $44\n")]
        [InlineData("1", "defb $2, $01\n._row_DATA\ndefb $A6, $59\n")]
        [InlineData("2", "defb $1, $01\n._row_DATA\ndefb $A5\n")]
        public void PacksPixelsForTheMode(string mode, string expected)
        {
            // The same 8 pixels pack into 4, 2 and 1 bytes in modes 0, 1 and 2. That is 2, 4 and 8
            // pixels per byte, as the header widths $4, $2 and $1 show.
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // Pen 5 is nearest to pen 0 in modes 1 and 2, pens 2 and 3 to pens 0 and 1 in mode 2.
                run.Draw("row.png", 8, 1, 2, 3, 5, 2, 1, 0, 3);

                run.Run("/m=" + mode, "row.png");

                string gfx = run.Read("gfx.h");
                Assert.Contains("... Mode " + mode + ".\n", gfx);
                Assert.Contains(expected, gfx);
            }
        }

        [Fact]
        public void CutsTilesWithShortLastRowAndColumn()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // 15 pens at width 5 give a 5x3 image. Cutting 4x2 tiles from it leaves tiles of
                // 4x2, 1x2, 4x1 and 1x1, numbered left to right and then top to bottom.
                run.Draw("big one.png", 5, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2);

                run.Run("/w=4", "/h=2", "big one.png");

                string gfx = run.Read("gfx.h");
                // The space in the file name becomes an underscore in the labels, and each tile
                // takes the file name plus its index.
                Assert.Contains("\tbig_one0_DATA, big_one1_DATA, big_one2_DATA, big_one3_DATA\n", gfx);
                // In mode 0 a 4-pixel tile row is 2 bytes and the 1-pixel column still takes a
                // whole byte, so the headers read $2 or $1 bytes wide and $02 or $01 rows high.
                Assert.Contains("._big_one0\ndefb $2, $02\n._big_one0_DATA\ndefb $40, $8\ndefb $8, $84\n"
                    + "._big_one1\ndefb $1, $02\n._big_one1_DATA\ndefb $80\ndefb $0\n"
                    + "._big_one2\ndefb $2, $01\n._big_one2_DATA\ndefb $84, $40\n"
                    + "._big_one3\ndefb $1, $01\n._big_one3_DATA\ndefb $8\n#endasm\n", gfx);
            }
        }

        [Theory]
        [InlineData("0", "defb $2, $01\n._spot_MASK_DATA\ndefb $55, $55\n")]
        [InlineData("1", "defb $1, $01\n._spot_MASK_DATA\ndefb $55\n")]
        [InlineData("2", "defb $1, $01\n._spot_MASK_DATA\ndefb $7F\n")]
        public void MasksTransparentAndPaddingPixels(string mode, string expected)
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // Three pixels fill 2 bytes in mode 0 but only one byte in modes 1 and 2. The
                // leftover pixel positions are padding, which the expected mask bytes treat like
                // the transparent pen 0.
                run.Draw("spot.png", 3, 1, 0, 2);

                run.Run("/m=" + mode, "/t", "spot.png");

                string gfx = run.Read("gfx.h");
                Assert.Contains("extern unsigned char spot_MASK_DATA[];\n", gfx);
                Assert.Contains("unsigned char *masks [] = {\n\tspot_MASK_DATA", gfx);
                Assert.Contains("#asm\n; Masks from file spot.png (3x1)... Mode " + mode + ".\n._spot_MASK\n" + expected + "#endasm\n", gfx);
            }
        }

        [Fact]
        public void InterlacesEachMaskByteBeforeItsSpriteByte()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                run.Draw("hero.png", 4, 1, 0, 2, 3);

                // With /i the mask and sprite bytes share one label, and no separate MASK arrays
                // or labels are written.
                run.Run("/i", "hero.png");

                string gfx = run.Read("gfx.h");
                // Each sprite byte is preceded by its mask byte. The fully opaque second byte $4C
                // gets mask $0.
                Assert.Contains("; WARNING: The sprite data has the following format...\n; m b m b m b m b ...\n; where m is a mask byte and b is a sprite byte.\n"
                    + "._hero\ndefb $2, $01\n._hero_DATA\ndefb $55, $80, $0, $4C\n#endasm\n", gfx);
                Assert.DoesNotContain("MASK", gfx);
            }
        }

        [Fact]
        public void WritesTheFlipTableBeforeTheImages()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                run.Draw("hero.png", 4, 1, 0, 2, 3);

                // The image given right after the bare /f is still converted.
                run.Run("/f", "hero.png");

                string gfx = run.Read("gfx.h");
                // The table must hold exactly one entry per possible byte value, 0 to 255.
                Assert.Equal(256, flipTable(gfx).Length);
                // The table has to come first in gfx.h, ahead of the image data that follows it.
                Assert.True(gfx.IndexOf("._FLIP_LUT") < gfx.IndexOf("._hero_DATA\ndefb $80, $4C\n"));
            }
        }

        [Fact]
        public void CompilesASpriteRoutine()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                run.Draw("hero.png", 4, 1, 0, 2, 3);

                run.Run("/c", "hero.png");

                // Compiled routines go to their own file, and the plain data file gfx.h is still
                // written beside it.
                string compiled = run.Read("compiled.gfx.h");
                Assert.Contains("extern void draw_hero(unsigned char *scrAddr);\n#asm\n._draw_hero\n", compiled);
                // $C050 carries the default screen width of 80 bytes, which is $50. The byte with
                // a transparent pixel is merged with AND and OR, while the opaque byte is stored
                // directly.
                Assert.Contains("LD DE,$C050 ; SCREEN WIDTH\nLD A,(HL)\nAND $55\nOR $80\nLD (HL),A\nINC HL\nLD (HL),$4C\nRET\n\n#endasm\n", compiled);
                Assert.True(run.Has("gfx.h"));

                // A tile that ends inside a byte goes back over its whole bytes on the odd row
                // (the data row is $C8, $4C, $80), and each tile gets its own routine and labels.
                run.Draw("wide.png", 7, 1, 2, 3, 1, 2, 3, 1, 3, 1, 2, 3, 1, 2, 3);

                // Width 7 with /w=5 gives tiles 5 and 2 pixels wide, so tile 0 ends inside its
                // third byte.
                run.Run("/c", "/w=5", "wide.png");

                compiled = run.Read("compiled.gfx.h");
                Assert.Contains("._line_2_wide0\nLD A,(HL)\nAND $55\nOR $80\nLD (HL),A\nDEC HL\nLD (HL),$4C\nDEC HL\nLD (HL),$C8\nRET\n", compiled);
                Assert.Contains("extern void draw_wide1(unsigned char *scrAddr);\n#asm\n._draw_wide1\n", compiled);
            }
        }

        [Fact]
        public void CompilesABackBufferRoutineWithMasks()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                run.Draw("hero.png", 4, 1, 0, 2, 3);

                run.Run("/cbb", "hero.png");

                string compiled = run.Read("bb.compiled.gfx.h");
                Assert.Contains("extern void draw_bb_hero(unsigned char *bufferAddr);\n#asm\n._draw_bb_hero\n", compiled);
                Assert.Contains("LD B,8\nLD A,(HL)\nAND $55\nOR $80\nLD (HL),A\nINC HL\nLD (HL),$4C\nINC HL\nRET\n", compiled);
                // /cbb writes only the back-buffer file. It does not also produce the screen
                // routine file.
                Assert.False(run.Has("compiled.gfx.h"));
            }
        }

        [Fact]
        public void SavesPreviewsBesideTheImage()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // In mode 1, pen 5 is drawn as the pen 0 it is nearest to, which is transparent.
                run.Draw("art/hero.png", 4, 1, 5, 2, 3);

                // The -m:1 form uses the colon separator. The preview files land in the image's
                // own folder, art, not the working folder.
                run.Run("-m:1", "/g", "/t", "art/hero.png");

                Assert.True(run.Has("gfx.h"));
                Assert.True(run.Has("art/palette.txt"));
                // Preview tiles are named after the image plus the tile index, hero0.bmp here.
                using (Bitmap tile = new Bitmap(run.Dir + "/art/hero0.bmp"))
                {
                    Assert.Equal(Img2CPCRun.Palette[1].ToArgb(), tile.GetPixel(0, 0).ToArgb());
                    Assert.Equal(Img2CPCRun.Palette[0].ToArgb(), tile.GetPixel(1, 0).ToArgb());
                    Assert.Equal(Img2CPCRun.Palette[3].ToArgb(), tile.GetPixel(3, 0).ToArgb());
                }
                using (Bitmap mask = new Bitmap(run.Dir + "/art/hero_mask_0.png"))
                {
                    // In the mask preview an opaque pixel shows black and a transparent pixel has
                    // alpha 0.
                    Assert.Equal(Color.Black.ToArgb(), mask.GetPixel(0, 0).ToArgb());
                    Assert.Equal(0, mask.GetPixel(1, 0).A);
                }
            }
        }

        [Fact]
        public void TakesThePaletteAndTransparentPenFromTheConfig()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // Pens 0 and 1 swapped, and the new pen 1 transparent.
                run.Configure("1", "255,255,0#0,0,128");
                // 8 pixels in mode 2 make exactly one byte. The data and the mask come out the
                // same here because pen 1 is now the transparent one.
                run.Draw("hero.png", 8, 1, 0, 1, 1, 0, 0, 0, 0);

                run.Run("/m=2", "/t", "hero.png");

                string gfx = run.Read("gfx.h");
                Assert.Contains("._hero_DATA\ndefb $4F\n", gfx);
                Assert.Contains("._hero_MASK_DATA\ndefb $4F\n", gfx);
                // palette.txt lists exactly the two configured pens, so the default palette is
                // fully replaced.
                Assert.Equal("0 -> R: 255, G: 255, B: 0\n1 -> R: 0, G: 0, B: 128\n", run.Read("palette.txt"));
            }
        }

        #endregion

        #region Rules and errors

        [Fact]
        public void TileNumbersRunAcrossFilesOnlyUnderABaseName()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                run.Draw("a.png", 2, 1, 0);
                run.Draw("b.png", 2, 0, 1);

                // Without a base name each file numbers its tiles from 0, which gives a0 and b0.
                run.Run("/w=2", "a.png", "b.png");
                Assert.Contains("\ta0_DATA, b0_DATA\n", run.Read("gfx.h"));

                // Under --bn one counter runs across both files, so a.png becomes spr0 and b.png
                // becomes spr1.
                run.Run("/w=2", "--bn=spr", "a.png", "b.png");
                string gfx = run.Read("gfx.h");
                Assert.Contains("._spr0\ndefb $1, $01\n._spr0_DATA\ndefb $80\n", gfx);
                Assert.Contains("._spr1\ndefb $1, $01\n._spr1_DATA\ndefb $40\n", gfx);
            }
        }

        [Theory]
        [InlineData("0", 0x80, "$40", 0x01, "$2")]
        [InlineData("1", 0x80, "$10", 0x08, "$1")]
        [InlineData("2", 0x01, "$80", 0x80, "$1")]
        public void FlipTableMirrorsThePixelsOfTheMode(string mode, int first, string firstFlipped, int second, string secondFlipped)
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // No image is needed here: /f alone writes the table to gfx.h along with
                // palette.txt.
                run.Run("/m=" + mode, "/f");

                string[] lut = flipTable(run.Read("gfx.h"));
                // Entries are indexed by byte value and compared as the program's own hex text.
                // For example, in mode 0 byte 0x80 maps to "$40".
                Assert.Equal(firstFlipped, lut[first]);
                Assert.Equal(secondFlipped, lut[second]);
                Assert.True(run.Has("palette.txt"));
            }
        }

        [Fact]
        public void CompiledRoutinesMirrorOddRowsAndStepLinesOnScreenOnly()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                run.Draw("two.png", 4, 1, 2, 0, 0, 3, 1, 2, 0);

                // /c=64 sets the screen width to 64 bytes, which shows up as $C040 where the
                // default gives $C050.
                run.Run("/c=64", "/cbb", "two.png");

                // The screen routine skips the fully transparent byte, steps a line and goes back
                // along the odd row; the back-buffer routine keeps the left to right order.
                Assert.Contains("LD DE,$C040 ; SCREEN WIDTH\nLD (HL),$84\nINC HL\nLD A,H\nADD B\nLD H,A\nJR NC, _line_2_two\nADD HL,DE\n"
                    + "._line_2_two\nLD A,(HL)\nAND $55\nOR $8\nLD (HL),A\nDEC HL\nLD (HL),$C8\nRET\n", run.Read("compiled.gfx.h"));
                // The back-buffer routine steps over the skipped byte with a bare INC HL and uses
                // no line-step code between rows.
                Assert.Contains("LD B,8\nLD (HL),$84\nINC HL\nINC HL\nLD (HL),$C8\nINC HL\nLD A,(HL)\nAND $55\nOR $8\nLD (HL),A\nINC HL\nRET\n", run.Read("bb.compiled.gfx.h"));
            }
        }

        [Theory]
        [InlineData(null, new[] { "/m=3", "hero.png" }, "ERROR: Mode value was not valid.")]
        [InlineData(null, new string[0], "ERROR: No file name was specified.")]
        [InlineData(null, new[] { "/t", "/i", "hero.png" }, "ERROR: Cannot use /t and /i switches at the same time.")]
        [InlineData("0,0,128#255,x,0", new[] { "hero.png" }, "ERROR: Palette values are incorrect.")]
        [InlineData("0,0,128#255,0", new[] { "hero.png" }, "ERROR: Palette values are incorrect.")]
        public void ErrorsWriteNothing(string paletteColors, string[] args, string error)
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                // Only the config-error cases need a copied program with its own config; a null
                // palette keeps the built one.
                if (paletteColors != null)
                    run.Configure("0", paletteColors);
                run.Draw("hero.png", 4, 1, 0, 2, 3);

                // With no arguments, Run passes an empty argument list, which gives the "No file
                // name" case.
                string output = run.Run(args);

                Assert.Contains(error, output);
                // Switch errors also print the usage text, but palette errors from the config do
                // not.
                Assert.Equal(paletteColors == null, output.Contains("Usage:"));
                // Each error must stop the run before any output file is written.
                Assert.False(run.Has("gfx.h"));
                Assert.False(run.Has("palette.txt"));
            }
        }

        [Fact]
        public void AnUnreadableImageIsSkipped()
        {
            using (Img2CPCRun run = new Img2CPCRun())
            {
                System.IO.File.WriteAllText(run.Dir + "/bad.png", "not an image");
                run.Draw("hero.png", 4, 1, 0, 2, 3);

                // The failure is reported with the "./" prefixed path, and the next image is still
                // converted.
                Assert.Contains("Couldn't process image \"./bad.png\"", run.Run("bad.png", "hero.png"));
                Assert.Contains("._hero_DATA\ndefb $80, $4C\n", run.Read("gfx.h"));
                Assert.DoesNotContain("bad", run.Read("gfx.h"));
            }
        }

        #endregion

        private static string[] flipTable(string gfx)
        {
            // The capture is everything after "defb " on the line that follows the ._FLIP_LUT
            // label, split on ", ". If the label is missing, the result is a single empty string.
            return Regex.Match(gfx, @"\._FLIP_LUT\ndefb (.*)\n").Groups[1].Value.Split(new[] { ", " }, System.StringSplitOptions.None);
        }
    }
}
