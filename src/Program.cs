/*
 * Converts image files into assembler data for screen modes 0, 1 and 2: each pixel is matched to
 * the nearest configured palette pen, pens are packed 2, 4 or 8 to a byte, and the bytes are
 * emitted as defb rows inside #asm blocks with extern C declarations. Main parses the switches and
 * loads the palette from the application config, then processImage expands each file pattern and
 * generateAsm cuts every image into tiles, appending to static StringBuilders shared by all
 * images. Once every image is done, Main writes those builders to the output header, along with an
 * optional flip table, mask tables, compiled drawing routines for the screen or a back buffer, and
 * a palette.txt listing. _argValues and _colorArray must be filled before any image is processed,
 * because the pixel helpers read them directly.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Img2CPC.Parser;

namespace Img2CPC
{
    class Program
    {
        /// <summary>
        /// The mode sets the pixels per byte (2, 4, 8) in getPixelIncrement and the pen bits per
        /// pixel (4, 2, 1) in maxValueByMode.
        /// </summary>
        const int MODE_0 = 0;
        const int MODE_1 = 1;
        const int MODE_2 = 2;

        /// <summary>
        /// Palette in config order; a pixel's pen number is its index here, and minimumDistance
        /// reads only the first 16, 4 or 2 entries, so mode 0 needs at least 16 colors.
        /// </summary>
        private static List<System.Drawing.Color> _colorArray = new List<System.Drawing.Color>();
        /// <summary>
        /// Running tile number used in labels and BMP names; getTileBaseName resets it to 0 for
        /// each image unless /bn gives one shared base name, in which case numbering continues
        /// across images and labels stay distinct.
        /// </summary>
        private static int _tileCount = 0;
        private static Img2CPC.Parser.Arguments _argsParser;
        private static ArgumentValues _argValues;
        /// <summary>
        /// Accumulated data and mask #asm blocks of every image that converted without error;
        /// written last to the main output file.
        /// </summary>
        private static StringBuilder sbFull = new StringBuilder();
        /// <summary>
        /// Extern declarations, entries for the tiles[] and masks[] pointer arrays (each followed
        /// by ", "), and the compiled routines for screen and back buffer; generateAsm rolls these
        /// back to their earlier lengths when an image fails.
        /// </summary>
        private static StringBuilder sbExternDefs = new StringBuilder();
        private static StringBuilder sbTileNames = new StringBuilder();
        private static StringBuilder sbMaskNames = new StringBuilder();
        private static StringBuilder sbCompSprites = new StringBuilder();
        private static StringBuilder sbBBCompSprites = new StringBuilder();
        /// <summary>
        /// Palette index treated as transparent, from the TransparentColor setting; pixels mapped
        /// to it get all their mask bits set.
        /// </summary>
        static byte _transColor;

        static void Main(string[] args)
        {
            printWelcomeMessage();

            // Short-circuit: the palette is loaded only if the switches parsed, and nothing is
            // processed unless both steps succeed.
            if (fillParamsInfo(args) && fillColorArray())
            {
                string cpcDir = "";

                foreach (string file in _argValues.Files)
                {
                    processImage(file);
                    // Only the last pattern's directory is kept; palette.txt goes there, or to the
                    // current directory when that pattern had no directory part.
                    cpcDir = Path.GetDirectoryName(file);
                }

                if (String.IsNullOrEmpty(cpcDir))
                    cpcDir = ".";

                dumpPalette(cpcDir);

                // Output is written if any image produced data, or if /f alone asked for the flip
                // table, which needs no image.
                if (sbFull.Length > 0 || _argValues.FlipLUT)
                {
                    // Drops the trailing ", " after the last tile name so the array initializer
                    // ends cleanly.
                    if (sbTileNames.Length > 1)
                        sbTileNames.Length -= 2;

                    StreamWriter swFull = new StreamWriter(_argValues.OutputFileName);
                    swFull.Write("// Data created with Img2CPC\n//(c) 2007 DRALETO Team\n\n");

                    // Sections follow a fixed order: flip table, extern declarations, the pointer
                    // arrays that name those externs, then the #asm blocks that define them.
                    if (_argValues.FlipLUT)
                        swFull.Write(createFlipLUT(_argValues.Mode));

                    if (sbExternDefs.Length > 0)
                        swFull.Write(sbExternDefs.ToString());

                    if (sbTileNames.Length > 0)
                        swFull.Write(String.Format("unsigned char *tiles [] = {{\n\t{0}\n\t\t}};\n", sbTileNames.ToString()));

                    // The masks[] array is written only with /t, because only createSizeHeader
                    // under /t fills sbMaskNames.
                    if (_argValues.GenMasks && sbMaskNames.Length > 0)
                        swFull.Write(String.Format("unsigned char *masks [] = {{\n\t{0}\n\t\t}};\n", sbMaskNames.ToString()));

                    if (sbFull.Length > 0)
                        swFull.Write(sbFull.ToString());

                    swFull.Close();

                    // Compiled routines go to separate files named by prefixing the output name,
                    // e.g. gfx.h gives compiled.gfx.h and bb.compiled.gfx.h.
                    if (sbCompSprites.Length > 0)
                    {
                        StreamWriter co = new StreamWriter(String.Format("compiled.{0}", _argValues.OutputFileName));
                        co.Write("// Data created with Img2CPC\n//(c) 2007 DRALETO Team\n\n");
                        co.Write(sbCompSprites.ToString());
                        co.Flush();
                        co.Close();
                    }
                    if (sbBBCompSprites.Length > 0)
                    {
                        StreamWriter co = new StreamWriter(String.Format("bb.compiled.{0}", _argValues.OutputFileName));
                        co.Write("// Data created with Img2CPC\n//(c) 2007 DRALETO Team\n\n");
                        co.Write(sbBBCompSprites.ToString());
                        co.Flush();
                        co.Close();
                    }
                }
            }
        }

        #region Create FlipLUT

        /// <summary>
        /// Builds a 256-entry table where entry n is byte n with its pixels in reverse order for
        /// the mode, so a sprite row can be mirrored by lookup; emitted as an extern declaration
        /// plus one labelled defb line.
        /// </summary>
        private static string createFlipLUT(int mode)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\n//Flipped values Look Up Table\nextern unsigned char FLIP_LUT[];\n");
            sb.Append("\n#asm");
            sb.Append("\n._FLIP_LUT");
            sb.Append("\ndefb ");
            for (int i = 0; i < 256; i++)
            {
                sb.AppendFormat("${0}, ", flipByte(mode, i));
            }
            // Removes the trailing ", " after entry 255.
            sb.Length -= 2;
            sb.Append("\n#endasm\n");

            return sb.ToString();
        }

        /// <summary>
        /// Moves each set bit of i to where the same pen bit of the mirrored pixel lives, and
        /// returns uppercase hex with no leading zero. In mode 0 the two pixels take alternate bits
        /// (see combineColData), so adjacent bit pairs swap: 0x05 (bits 0 and 2) becomes 0x0A,
        /// written "A". Mode 1 reverses each nibble, since its four pixels take one bit per nibble;
        /// mode 2 reverses all eight bits.
        /// </summary>
        private static string flipByte(int mode, int i)
        {
            byte b = (byte)i;

            byte bRes = 0;

            byte[] bytePos = new byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };
            byte[] flipMode0 = new byte[] { 2, 1, 8, 4, 32, 16, 128, 64 };
            byte[] flipMode1 = new byte[] { 8, 4, 2, 1, 128, 64, 32, 16 };

            byte[] flipAux = flipMode0;

            switch (mode)
            {
                case MODE_0: flipAux = flipMode0; break;
                case MODE_1: flipAux = flipMode1; break;
                case MODE_2: flipAux = new byte[] { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 }; break;
                default: throw new ApplicationException(String.Format("Current graphic mode value is not allowed. Mode {0}", mode));
            }

            for (int i2 = 0; i2 < 8; i2++)
                if ((b & bytePos[i2]) != 0)
                    bRes |= flipAux[i2];

            return bRes.ToString("X");
        }
        #endregion

        /// <summary>
        /// Fills _argValues from the switches and returns false after printing usage if any check
        /// fails or parsing throws; e.g. a non-numeric /w makes int.Parse throw and lands in the
        /// catch. Later checks still run after a failed one, so more than one error can be printed.
        /// </summary>
        private static bool fillParamsInfo(string[] args)
        {
            bool bResult = true;

            try
            {
                _argsParser = new Arguments(args);
                _argValues = new ArgumentValues();

                //Chequeo de los parametros ingresados.

                if (_argsParser["w"] != null)
                    _argValues.TileWidth = int.Parse(_argsParser["w"]);

                if (_argsParser["h"] != null)
                    _argValues.TileHeight = int.Parse(_argsParser["h"]);

                if (_argsParser["o"] != null)
                    _argValues.OutputFileName = _argsParser["o"];

                if (_argsParser["bn"] != null)
                    _argValues.BaseName = _argsParser["bn"];

                if (_argsParser["m"] != null)
                {
                    _argValues.Mode = int.Parse(_argsParser["m"]);

                    if (_argValues.Mode < MODE_0 || _argValues.Mode > MODE_2)
                    {
                        Console.WriteLine("ERROR: Mode value was not valid.");

                        showUsage();

                        bResult = false;
                    }
                }

                // For the flag switches g, t, i, f and cbb, a parsed value other than the literal
                // "true" is added as a file name, and the flag is set either way.
                if (_argsParser["g"] != null)
                {
                    if (_argsParser["g"] != "true")
                        _argValues.Files.Add(_argsParser["g"]);
                    _argValues.GenBMP = true;
                }
                if (_argsParser["t"] != null)
                {
                    if (_argsParser["t"] != "true")
                        _argValues.Files.Add(_argsParser["t"]);
                    _argValues.GenMasks = true;
                }
                if (_argsParser["i"] != null)
                {
                    if (_argsParser["i"] != "true")
                        _argValues.Files.Add(_argsParser["i"]);
                    _argValues.InterlaceMasks = true;
                }

                //Este parámetro no necesita parámetros de entrada.
                if (_argsParser["f"] != null)
                {
                    if (_argsParser["f"] != "true")
                        _argValues.Files.Add(_argsParser["f"]);
                    _argValues.FlipLUT = true;
                }

                // /c takes either a screen width in bytes or, when the value is not an integer, a
                // file name; in that case the width falls back to 80.
                if (_argsParser["c"] != null)
                {
                    int temp;

                    //Las dos posibilidades, o se pasa el ancho de la pantalla
                    //o se pasa el nombre del archivo.
                    if (!int.TryParse(_argsParser["c"], out temp))
                    {
                        _argValues.Files.Add(_argsParser["c"]);
                        _argValues.ScreenWidth = 80;
                    }
                    else
                    {
                        _argValues.ScreenWidth = temp;
                    }

                    _argValues.CompiledSprites = true;
                }

                //Este parámetro no necesita parámetros de entrada.
                if (_argsParser["cbb"] != null)
                {
                    if (_argsParser["cbb"] != "true")
                        _argValues.Files.Add(_argsParser["cbb"]);
                    _argValues.BackBufferCompiled = true;
                }

                //Si nos pasaron valores con una clave ej:  /c80  el motor de analisis 
                //de parámetros NO los pasará con _argsParser["c"] sino como valor sin nombre.
                //Por eso necesitamos asi. Para que CPCPaint funcione.
                if (_argsParser.UnnamedValues.Count > 0)
                {
                    // Each unnamed value is a path or wildcard pattern that processImage expands
                    // later.
                    foreach (string fileName in _argsParser.UnnamedValues)
                    {
                        _argValues.Files.Add(fileName);
                    }
                }

                // A run with no files is accepted only when /f was given, since the flip table
                // needs no image.
                if (_argValues.Files.Count == 0 && _argsParser["f"] == null)
                {
                    Console.WriteLine("ERROR: No file name was specified.");

                    showUsage();

                    bResult = false;
                }

                // /t writes masks as a separate table and /i interlaces them with the data, so the
                // two cannot be combined.
                if (_argValues.InterlaceMasks && _argValues.GenMasks)
                {
                    Console.WriteLine("ERROR: Cannot use /t and /i switches at the same time.");

                    showUsage();

                    bResult = false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR:\n\n {0}", e.ToString());

                showUsage();

                bResult = false;
            }

            return bResult;
        }

        private static void showUsage()
        {
            Console.WriteLine("\nUsage:\n");

            Console.WriteLine("Img2CPC [/w=width] [/h=height] [/g] [/bn=tileBaseName] [/m=mode] [/t] [/f] [/o=output] [/c=80] [/cbb] files\n");

            Console.WriteLine("\tw\tTile Width. If not specified, it will process the\n\t\twhole image width.");
            Console.WriteLine("\th\tTile Height. If not specified, it will process the\n\t\twhole image height.");
            Console.WriteLine("\tg\tIf specified, it will generate one bmp file per tile.");
            Console.WriteLine("\tbn\tBase name to be used for asm labels.");
            Console.WriteLine("\tm\tPixel mode. Valid values are {0},{1},{2}.\n\t\tIf not specified defaults to mode {0}.", MODE_0, MODE_1, MODE_2);
            Console.WriteLine("\tt\tTransparency. Creates masks for transparent pixels.");
            Console.WriteLine("\ti\tInterlace masks. Creates masks for transparent pixels, mixing them with sprite data.");
            Console.WriteLine("\tf\tFlipped values LUT. Creates a look-up table with\n\t\tflipped bytes for the current mode.");
            Console.WriteLine("\to\tOutput file name. Default value is gfx.h");
            Console.WriteLine("\tc\tCreate compiled sprites. Screen width in bytes can be specified.\n\t\t(Default width is 80). File name will be compiled.[outputFileName]");
            Console.WriteLine("\tcbb\tCreate backcuffer compiled sprites. File name will be bb.compiled.[outputFileName]");
            Console.WriteLine("\tfiles\tList of files to process. Wildcards can be used (*.png)");
            Console.WriteLine("ENJOY!");
        }

        private static void printWelcomeMessage()
        {
            Console.WriteLine("Img2CPC");
            Console.WriteLine("© DRALETO Team 2007.\n");
            Console.WriteLine("If you liked this program, drop an email at: feedback@mail.example");
            Console.WriteLine("-------------------------------------------------------------------");
            Console.WriteLine();
        }

        /// <summary>
        /// Reads the transparent pen index and the palette from the application config.
        /// PaletteColors is a list of r,g,b triples separated by '#', e.g. "0,0,0#255,255,255"
        /// gives pens 0 and 1. A triple that does not parse, including an empty entry after a
        /// trailing '#', stops the loop and returns false. A missing setting, fewer than three
        /// parts or a component outside 0..255 throws inside the try and also returns false.
        /// </summary>
        private static bool fillColorArray()
        {
            bool bRes = true;

            try
            {
                _transColor = byte.Parse(ConfigurationManager.AppSettings["TransparentColor"]);

                string colArray = ConfigurationManager.AppSettings["PaletteColors"];

                string[] cols = colArray.Split('#');

                foreach (string col in cols)
                {
                    string[] rgbComp = col.Split(',');
                    int r = 0, g = 0, b = 0;

                    bRes = int.TryParse(rgbComp[0], out r);
                    if (bRes)
                    {
                        bRes = int.TryParse(rgbComp[1], out g);
                        if (bRes)
                            bRes = int.TryParse(rgbComp[2], out b);
                    }

                    if (bRes)
                    {
                        _colorArray.Add(System.Drawing.Color.FromArgb(r, g, b));
                    }
                    else
                    {
                        Console.WriteLine("ERROR: Palette values are incorrect. Please,\n       edit the config file (Img2CPC.exe.config) following the instructions.");

                        bRes = false;

                        break;
                    }
                }
            } catch (Exception e)
            {
                Console.WriteLine("ERROR: Palette values are incorrect. Please,\n       edit the config file (Img2CPC.exe.config) following the instructions.\n{0}", e.ToString());

                bRes = false;
            }

            return bRes;
        }

        /// <summary>
        /// Writes one "index -&gt; R, G, B" line per palette entry to palette.txt in cpcDir,
        /// replacing any earlier file, so pen numbers in the output can be matched to colors.
        /// </summary>
        private static void dumpPalette(string cpcDir)
        {
            StringBuilder sbLog = new StringBuilder();
            byte i = 0;

            foreach (Color c in _colorArray)
            {
                sbLog.AppendFormat("{0} -> R: {1}, G: {2}, B: {3}", i, c.R, c.G, c.B);
                sbLog.AppendLine();
                i++;
            }

            StreamWriter swLog = new StreamWriter(Path.Combine(cpcDir, "palette.txt"));
            swLog.Write(sbLog.ToString());
            swLog.Close();
        }

        private static void processImage(string imgPath)
        {
            string imgName = Path.GetFileName(imgPath);
            string imgDir = Path.GetDirectoryName(imgPath);

            if (String.IsNullOrEmpty(imgDir))
                imgDir = ".";

            // A pattern that matches nothing yields an empty array and is skipped without a
            // message.
            string[] files = Directory.GetFiles(imgDir, imgName);

            foreach (string file in files)
            {
                Console.WriteLine(file);

                string cpcImgPath = String.Format("{0}.h", Path.GetFileNameWithoutExtension(file));
                cpcImgPath = Path.Combine(imgDir, cpcImgPath);

                string baseName = getTileBaseName(cpcImgPath).Replace(' ', '_');

                generateAsm(imgDir, file, cpcImgPath, baseName);
            }
        }

        /// <summary>
        /// Converts one image into a data block, an optional mask block and, when asked, compiled
        /// drawing routines. The image is cut into tiles row by row, left to right, and each tile
        /// gets labels, a size header and one defb line per pixel row. Per-image blocks are built
        /// in local builders and joined to sbFull only at the end, so a failure leaves sbFull
        /// untouched.
        /// </summary>
        private static void generateAsm(string cpcDir, string file, string cpcImgPath, string baseName)
        {
            Bitmap imgFinal = null;
            // What an image that fails midway added to the shared output is dropped in the catch,
            // so no extern, tile name or routine is left without its data.
            int externDefsLength = sbExternDefs.Length, tileNamesLength = sbTileNames.Length, maskNamesLength = sbMaskNames.Length;
            int compSpritesLength = sbCompSprites.Length, bbCompSpritesLength = sbBBCompSprites.Length;

            try
            {
                Bitmap mapearImg = null;
                Bitmap maskImg = null;
                int anchoImg, altoImg;
                int anchoTile, altoTile;
                int x, y;
                int numBytes;
                // Pixels per byte: 2, 4 or 8 for modes 0, 1 and 2; any other mode throws.
                int incrementoModo = getPixelIncrement(_argValues.Mode);

                StringBuilder sbAsmDefs = new StringBuilder();
                StringBuilder sbAsmMask = new StringBuilder();

                // Loading throws for a missing or unreadable file; the catch below reports it.
                imgFinal = new Bitmap(file);

                anchoImg = imgFinal.Width;
                altoImg = imgFinal.Height;

                anchoTile = anchoImg;
                altoTile = altoImg;

                // -1 in TileHeight or TileWidth means the switch was not given, and the whole
                // image dimension forms one tile.
                if (_argValues.TileHeight != -1)
                    altoTile = _argValues.TileHeight;

                createComment(file, anchoImg, altoImg, sbAsmDefs, sbAsmMask);

                for (y = 0; y < altoImg; y += altoTile)
                {
                    // The last tile row is clipped to what remains: an image 20 high with /h=8
                    // gives rows at 0, 8 and 16, the last one 4 high.
                    if (y + altoTile > altoImg)
                        altoTile = altoImg - y;

                    // The width is reset on each tile row because the previous row may have
                    // clipped anchoTile at the right edge.
                    if (_argValues.TileWidth != -1)
                        anchoTile = _argValues.TileWidth;

                    for (x = 0; x < anchoImg; x += anchoTile)
                    {
                        if (x + anchoTile > anchoImg)
                            anchoTile = anchoImg - x;

                        // Byte width rounds up: in mode 0 a 5-pixel tile needs 3 bytes, with the
                        // missing sixth pixel read as pen 0 in the data and as transparent in the
                        // mask.
                        if (anchoTile % incrementoModo != 0)
                            numBytes = (anchoTile / incrementoModo) + 1;
                        else
                            numBytes = anchoTile / incrementoModo;

                        //Solamente si nos pasaron el flag de output en formato BMP.
                        if (_argValues.GenBMP)
                        {
                            // These bitmaps are filled as a side effect of extractPixel (each
                            // pixel in its mapped palette color) and extractTransPixel (the mask,
                            // only with /t).
                            mapearImg = new Bitmap(anchoTile, altoTile);
                            
                            if(_argValues.GenMasks)
                                maskImg = new Bitmap(anchoTile, altoTile);
                        }

                        // Tiled output adds the running tile counter to the routine and line
                        // labels too, as it does to the data labels, so each tile's are unique.
                        string spriteName = baseName;
                        if (_argValues.TileHeight != -1 || _argValues.TileWidth != -1)
                            spriteName = baseName + _tileCount;

                        // Screen routine prologue: the pointer argument is read into HL from the
                        // stack word two bytes above SP, past the return address; B holds 8 for
                        // the line step and DE holds $C000 plus the screen width, e.g. $C050 for
                        // width 80.
                        if (_argValues.CompiledSprites)
                        {
                            sbCompSprites.AppendFormat("extern void draw_{0}(unsigned char *scrAddr);\n", spriteName);
                            sbCompSprites.AppendFormat("#asm\n", baseName);
                            sbCompSprites.AppendFormat("._draw_{0}\n", spriteName);
                            sbCompSprites.AppendLine("LD HL,2");
                            sbCompSprites.AppendLine("ADD HL,SP");
                            sbCompSprites.AppendLine("PUSH HL");
                            sbCompSprites.AppendLine("POP IX");
                            sbCompSprites.AppendLine("LD L,(IX+0)");
                            sbCompSprites.AppendLine("LD H,(IX+1)  ; SCREEN POINTER IN HL");
                            sbCompSprites.AppendLine("LD B,8");
                            sbCompSprites.AppendFormat("LD DE,${0} ; SCREEN WIDTH\n", (0xC000+_argValues.ScreenWidth).ToString("X"));
                        }
                        // Back-buffer routines write to a linear buffer, so they need only the
                        // pointer.
                        if (_argValues.BackBufferCompiled)
                        {
                            sbBBCompSprites.AppendFormat("extern void draw_bb_{0}(unsigned char *bufferAddr);\n", spriteName);
                            sbBBCompSprites.AppendFormat("#asm\n", baseName);
                            sbBBCompSprites.AppendFormat("._draw_bb_{0}\n", spriteName);
                            sbBBCompSprites.AppendLine("LD HL,2");
                            sbBBCompSprites.AppendLine("ADD HL,SP");
                            sbBBCompSprites.AppendLine("PUSH HL");
                            sbBBCompSprites.AppendLine("POP IX");
                            sbBBCompSprites.AppendLine("LD L,(IX+0)");
                            sbBBCompSprites.AppendLine("LD H,(IX+1)  ; BUFFER POINTER IN HL");
                            sbBBCompSprites.AppendLine("LD B,8");
                        }

                        // Emits the tile's label and a width-and-height header, then the _DATA
                        // label that the extern and the tiles[] entry point at, so C code sees the
                        // pixel rows while the size sits just before them.
                        createSizeHeader(baseName, numBytes, altoTile, sbAsmDefs, sbAsmMask);

                        createDataHeader(baseName, sbAsmDefs, sbAsmMask);

                        for (int i = 0; i < altoTile; i++)
                        {
                            sbAsmDefs.Append("defb ");
                            if(_argValues.GenMasks)
                                sbAsmMask.Append("defb ");

                            // Every row after the first gets a label; row i's label is numbered
                            // i+1, which is the target of the previous row's JR NC.
                            if(_argValues.CompiledSprites && i > 0)
                                sbCompSprites.AppendFormat("._line_{0}_{1}\n", i+1, spriteName);

                            for (int j = 0; j < anchoTile; j += incrementoModo)
                            {
                                byte bColFinal = 0;
                                byte tColFinal = 0;

                                if (_argValues.CompiledSprites)
                                {
                                    // Compiled routines walk the rows in a zigzag: even rows left
                                    // to right with INC HL, odd rows right to left with DEC HL, so
                                    // HL never has to return to the row start.
                                    if ((i & 1) == 0)
                                    {
                                        getColorAndMask(imgFinal, mapearImg, maskImg, anchoTile, incrementoModo, y, x,
                                            i, j, ref bColFinal, ref tColFinal);
                                    }
                                    else
                                    {
                                        // On odd rows the byte column is mirrored over the whole
                                        // bytes. For example, a tile 4 bytes wide in mode 0
                                        // (anchoTile 8) reads j=0 from column 6, and one 5 pixels
                                        // wide (3 bytes) from column 4.
                                        getColorAndMask(imgFinal, mapearImg, maskImg, anchoTile, incrementoModo, y, x,
                                            i, numBytes * incrementoModo - j - incrementoModo, ref bColFinal, ref tColFinal);
                                    }

                                    // A mask of 0 means every pixel in the byte is opaque, so the
                                    // byte is stored directly; 0xFF means all are transparent and
                                    // nothing is written; otherwise the screen bits under the mask
                                    // are kept. In mode 0, a byte whose left pixel is transparent
                                    // has mask 0xAA, so AND $AA keeps the left pixel on screen and
                                    // OR adds the right one.
                                    if (tColFinal == 0)
                                    {
                                        sbCompSprites.AppendFormat("LD (HL),${0}\n", bColFinal.ToString("X"));
                                    }
                                    else if (tColFinal != 0xFF)
                                    {
                                        sbCompSprites.AppendFormat("LD A,(HL)\nAND ${1}\nOR ${0}\nLD (HL),A\n",  bColFinal.ToString("X"), tColFinal.ToString("X"));
                                    }

                                    // After a row's last byte HL is not moved, so the next,
                                    // reversed row starts from the same column. Adding 8 to H
                                    // moves HL 0x800 bytes; when that carries, ADD HL,DE adds
                                    // $C000 plus the width, e.g. $F800 + $800 = $0000 with carry,
                                    // then + $C050 gives $C050.
                                    if ((j + incrementoModo) >= anchoTile)
                                    {
                                        if ((i + 1) < altoTile)
                                        {
                                            sbCompSprites.AppendLine("LD A,H");
                                            sbCompSprites.AppendLine("ADD B");    //ADD 8
                                            sbCompSprites.AppendLine("LD H,A");
                                            sbCompSprites.AppendFormat("JR NC, _line_{0}_{1}\n", i + 2, spriteName);
                                            sbCompSprites.AppendLine("ADD HL,DE");
                                        }
                                    }
                                    else if ((i & 1) == 0)
                                        sbCompSprites.AppendLine("INC HL");
                                    else
                                        sbCompSprites.AppendLine("DEC HL");
                                }

                                // Read again with the unmirrored column for the data table and the
                                // back-buffer routine, which always go left to right; on even rows
                                // this repeats the compiled-sprite read.
                                getColorAndMask(imgFinal, mapearImg, maskImg, anchoTile, incrementoModo, y, x,
                                    i, j, ref bColFinal, ref tColFinal);

                                // HL advances after every byte, including a row's last, so in the
                                // buffer the rows sit back to back, numBytes apart.
                                if (_argValues.BackBufferCompiled)
                                {
                                    if (tColFinal == 0)
                                    {
                                        sbBBCompSprites.AppendFormat("LD (HL),${0}\n", bColFinal.ToString("X"));
                                    }
                                    else if (tColFinal != 0xFF)
                                    {
                                        sbBBCompSprites.AppendFormat("LD A,(HL)\nAND ${1}\nOR ${0}\nLD (HL),A\n",  bColFinal.ToString("X"), tColFinal.ToString("X"));
                                    }
                                    sbBBCompSprites.AppendLine("INC HL");
                                }

                                // Interlaced output puts each mask byte before its data byte on
                                // the same line.
                                if (_argValues.InterlaceMasks)
                                {
                                    sbAsmDefs.AppendFormat("${0}, ", tColFinal.ToString("X"));
                                }

                                sbAsmDefs.AppendFormat("${0}, ", bColFinal.ToString("X"));

                                if (_argValues.GenMasks)
                                {
                                    sbAsmMask.AppendFormat("${0}, ", tColFinal.ToString("X"));
                                }
                            }//for de largo de tile

                            // Removes the trailing ", "; every row has at least one byte because
                            // anchoTile is positive.
                            sbAsmDefs.Length -= 2;
                            sbAsmDefs.AppendLine();

                            if (_argValues.GenMasks)
                            {
                                sbAsmMask.Length -= 2;
                                sbAsmMask.AppendLine();
                            }
                        }// for de alto de tile.

                        //Solamente si nos pasaron el flag de output en formato BMP.
                        if (_argValues.GenBMP)
                        {
                            // File names use the current _tileCount, so an untiled hero.png
                            // without /bn gives hero0.bmp.
                            string tileName = String.Format("{0}{1}.bmp", baseName, _tileCount);
                            string tilePath = Path.Combine(cpcDir, tileName);

                            mapearImg.Save(tilePath, ImageFormat.Bmp);

                            if (mapearImg != null)
                                mapearImg.Dispose();

                            // maskImg is created only when /t accompanies /g, never with /i.
                            if((_argValues.GenMasks || _argValues.InterlaceMasks) && maskImg != null)
                            {
                                string maskName = String.Format("{0}_mask_{1}.png", baseName, _tileCount);
                                string maskPath = Path.Combine(cpcDir, maskName);
                                maskImg.Save(maskPath, ImageFormat.Png);

                                if (maskImg != null)
                                    maskImg.Dispose();
                            }
                        }

                        if (_argValues.CompiledSprites)
                        {
                            sbCompSprites.AppendLine("RET\n\n#endasm");
                        }
                        if (_argValues.BackBufferCompiled)
                        {
                            sbBBCompSprites.AppendLine("RET\n\n#endasm");
                        }

                        // The counter advances once per tile, tiled or not, keeping the label and
                        // BMP numbering in step.
                        _tileCount++;
                    }// for de parte de x
                }// for de parte de y

                // Data and mask blocks are closed and added to sbFull only after every tile of the
                // image has succeeded.
                sbAsmDefs.AppendLine("#endasm");
                sbFull.AppendLine(sbAsmDefs.ToString());

                if (_argValues.GenMasks)
                {
                    sbAsmMask.AppendLine("#endasm");
                    sbFull.AppendLine(sbAsmMask.ToString());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Couldn't process image \"{0}\". Error:\n{1}", 
                                    file, 
                                    e.ToString());

                sbExternDefs.Length = externDefsLength;
                sbTileNames.Length = tileNamesLength;
                sbMaskNames.Length = maskNamesLength;
                sbCompSprites.Length = compSpritesLength;
                sbBBCompSprites.Length = bbCompSpritesLength;
            }
            finally
            {
                // The source bitmap is released on every path, including failure.
                if (imgFinal != null)
                    imgFinal.Dispose();
            }
        }

        /// <summary>
        /// Reads the 2, 4 or 8 pixels starting at tile column x of tile row y, maps them to pens
        /// and packs them into one screen byte in bColFinal. tColFinal gets the packed mask the
        /// same way, but only when an option that uses masks is on; otherwise it keeps the value
        /// passed in. posX and posY give the tile's origin in the source image.
        /// </summary>
        private static void getColorAndMask(Bitmap bmp, Bitmap mappedBmp, Bitmap maskBmp, int anchoTile, int modeIncrement, 
                        int posY, int posX, int y, int x, ref byte bColFinal, ref byte tColFinal)
        {
            byte p0, p1, p2, p3, p4, p5, p6, p7;
            byte t0, t1, t2, t3, t4, t5, t6, t7;

            p0 = p1 = p2 = p3 = p4 = p5 = p6 = p7 = 0;
            t0 = t1 = t2 = t3 = t4 = t5 = t6 = t7 = 0;

            p0 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 0);
            p1 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 1);

            if (_argValues.GenMasks || _argValues.InterlaceMasks || _argValues.CompiledSprites || _argValues.BackBufferCompiled)
            {
                t0 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 0);
                t1 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 1);
            }

            // modeIncrement 2 reads p0-p1, 4 adds p2-p3 and 8 adds p4-p7, and the matching
            // combineColData overload places them in the byte.
            if (modeIncrement > 2)
            {
                p2 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 2);
                p3 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 3);

                if (_argValues.GenMasks || _argValues.InterlaceMasks || _argValues.CompiledSprites || _argValues.BackBufferCompiled)
                {
                    t2 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 2);
                    t3 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 3);
                }

                if (modeIncrement > 4)
                {
                    p4 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 4);
                    p5 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 5);
                    p6 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 6);
                    p7 = extractPixel(bmp, mappedBmp, anchoTile, posY, posX, y, x, 7);

                    bColFinal = combineColData(p0, p1, p2, p3, p4, p5, p6, p7);

                    if (_argValues.GenMasks || _argValues.InterlaceMasks || _argValues.CompiledSprites || _argValues.BackBufferCompiled)
                    {
                        t4 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 4);
                        t5 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 5);
                        t6 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 6);
                        t7 = extractTransPixel(bmp, maskBmp, anchoTile, posY, posX, y, x, 7);

                        tColFinal = combineColData(t0, t1, t2, t3, t4, t5, t6, t7);
                    }
                }
                else
                {
                    bColFinal = combineColData(p0, p1, p2, p3);

                    if (_argValues.GenMasks || _argValues.InterlaceMasks || _argValues.CompiledSprites || _argValues.BackBufferCompiled)
                    {
                        tColFinal = combineColData(t0, t1, t2, t3);
                    }
                }
            }
            else
            {
                bColFinal = combineColData(p0, p1);

                if (_argValues.GenMasks || _argValues.InterlaceMasks || _argValues.CompiledSprites || _argValues.BackBufferCompiled)
                {
                    tColFinal = combineColData(t0, t1);
                }
            }
        }

        /// <summary>
        /// Opens the image's data block with #asm and a comment giving the file, its size and the
        /// mode; with /i it also notes the mask-byte, sprite-byte order. The mask block gets its
        /// own #asm header only with /t.
        /// </summary>
        private static void createComment(string file, int anchoImg, int altoImg, StringBuilder sbAsmDefs, StringBuilder sbAsmMask)
        {
            sbAsmDefs.AppendLine("#asm");
            sbAsmDefs.AppendFormat("; Data from file {0} ({1}x{2})... Mode {3}.", 
                                    Path.GetFileName(file), 
                                    anchoImg,
                                    altoImg, 
                                    _argValues.Mode);
            sbAsmDefs.AppendLine();

            if (_argValues.InterlaceMasks)
            {
                sbAsmDefs.AppendFormat("; WARNING: The sprite data has the following format...\n; m b m b m b m b ...\n; where m is a mask byte and b is a sprite byte.");
                sbAsmDefs.AppendLine();
            }

            if (_argValues.GenMasks)
            {
                sbAsmMask.AppendLine("#asm");
                sbAsmMask.AppendFormat("; Masks from file {0} ({1}x{2})... Mode {3}.", 
                                        Path.GetFileName(file), 
                                        anchoImg, 
                                        altoImg, 
                                        _argValues.Mode);
                sbAsmMask.AppendLine();
            }
        }

        /// <summary>
        /// Records the tile in the shared lists and starts its block. The extern and tiles[] entry
        /// name the _DATA label, while the label emitted here marks the size header. Width is hex
        /// without padding and height is two-digit hex, e.g. 4 bytes by 16 rows gives "defb $4,
        /// $10". Tiled runs append _tileCount to every name; an untiled run uses the base name
        /// alone.
        /// </summary>
        private static void createSizeHeader(string baseName, int anchoBytes, int altoTile, StringBuilder sbAsmDefs, StringBuilder sbAsmMask)
        {
            if (_argValues.TileHeight != -1 || _argValues.TileWidth != -1)
            {
                sbExternDefs.AppendFormat("extern unsigned char {0}{1}_DATA[];\n", baseName, _tileCount);
                sbTileNames.AppendFormat("{0}{1}_DATA, ", baseName, _tileCount);
                sbAsmDefs.AppendFormat("._{0}{1}", baseName, _tileCount);
                sbAsmDefs.AppendLine();

                if (_argValues.GenMasks)
                {
                    sbExternDefs.AppendFormat("extern unsigned char {0}{1}_MASK_DATA[];\n", baseName, _tileCount);
                    sbMaskNames.AppendFormat("{0}{1}_MASK_DATA, ", baseName, _tileCount);
                    sbAsmMask.AppendFormat("._{0}{1}_MASK", baseName, _tileCount);
                    sbAsmMask.AppendLine();
                }
            }
            else
            {
                sbExternDefs.AppendFormat("extern unsigned char {0}_DATA[];\n", baseName);
                sbTileNames.AppendFormat("{0}_DATA, ", baseName);
                sbAsmDefs.AppendFormat("._{0}", baseName);
                sbAsmDefs.AppendLine();

                if (_argValues.GenMasks)
                {
                    sbExternDefs.AppendFormat("extern unsigned char {0}_MASK_DATA[];\n", baseName);
                    sbMaskNames.AppendFormat("{0}_MASK_DATA, ", baseName);
                    sbAsmMask.AppendFormat("._{0}_MASK", baseName);
                    sbAsmMask.AppendLine();
                }
            }

            sbAsmDefs.AppendFormat("defb ${0}, ${1}", anchoBytes.ToString("X"), altoTile.ToString("X2"));

            if (_argValues.GenMasks)
            {
                sbAsmMask.AppendFormat("defb ${0}, ${1}", anchoBytes.ToString("X"), altoTile.ToString("X2"));
            }
        }

        /// <summary>
        /// Ends the size line and adds the _DATA label, plus _MASK_DATA with /t, just before the
        /// first pixel row, with the same naming as createSizeHeader.
        /// </summary>
        private static void createDataHeader(string baseName, StringBuilder sbAsmDefs, StringBuilder sbAsmMask)
        {
            if (_argValues.TileHeight != -1 || _argValues.TileWidth != -1)
            {
                sbAsmDefs.AppendLine();
                sbAsmDefs.AppendFormat("._{0}{1}_DATA", baseName, _tileCount);
                sbAsmDefs.AppendLine();

                if (_argValues.GenMasks)
                {
                    sbAsmMask.AppendLine();
                    sbAsmMask.AppendFormat("._{0}{1}_MASK_DATA", baseName, _tileCount);
                    sbAsmMask.AppendLine();
                }
            }
            else
            {
                sbAsmDefs.AppendLine();
                sbAsmDefs.AppendFormat("._{0}_DATA", baseName);
                sbAsmDefs.AppendLine();

                if (_argValues.GenMasks)
                {
                    sbAsmMask.AppendLine();
                    sbAsmMask.AppendFormat("._{0}_MASK_DATA", baseName);
                    sbAsmMask.AppendLine();
                }
            }
        }

        /// <summary>
        /// Maps the pixel at tile-local (x + offset, y) to its nearest pen and, with /g, paints
        /// that pen's palette color into the mapped bitmap. Columns past the tile width, the
        /// padding in the last byte of a tile whose width is not a multiple of the pixels per byte,
        /// return pen 0 without reading the image.
        /// </summary>
        private static byte extractPixel(Bitmap bmp, Bitmap mappedBmp, int anchoTile, int posY, int posX, int y, int x, int offset)
        {
            byte p0;

            if (x + offset < anchoTile && x + offset >= 0)
            {
                System.Drawing.Color c0 = bmp.GetPixel(posX + x + offset, posY + y);
                p0 = minimumDistance(c0);

                if (_argValues.GenBMP)
                {
                    mappedBmp.SetPixel(x + offset, y, _colorArray[p0]);
                }
            }
            else
                p0 = 0;

            return p0;
        }

        /// <summary>
        /// Returns every pen bit set for a transparent pixel (15, 3 or 1 by mode) and 0 for an
        /// opaque one, so combineColData turns the results into mask bits covering exactly the
        /// transparent pixels. Padding columns past the tile width count as transparent, so the
        /// routines leave the screen under them untouched. In the mask bitmap, transparent pixels
        /// are drawn transparent and the rest black.
        /// </summary>
        private static byte extractTransPixel(Bitmap bmp, Bitmap maskBmp, int anchoTile, int posY, int posX, int y, int x, int offset)
        {
            byte p0;

            if (x + offset < anchoTile && x + offset >= 0)
            {
                System.Drawing.Color c0 = bmp.GetPixel(posX + x + offset, posY + y);
                p0 = minimumDistance(c0);

                if (p0 == _transColor)
                {
                    p0 = maxValueByMode(_argValues.Mode);
                }
                else
                {
                    p0 = 0;
                }

                if (_argValues.GenBMP && _argValues.GenMasks)
                {
                    if (p0 != 0)
                    {
                        maskBmp.SetPixel(x + offset, y, System.Drawing.Color.Transparent);
                    }
                    else
                    {
                        maskBmp.SetPixel(x + offset, y, System.Drawing.Color.Black);
                    }
                }
            }
            else
                p0 = maxValueByMode(_argValues.Mode);

            return p0;
        }

        /// <summary>
        /// Value with every pen bit of one pixel set: 4 bits in mode 0, 2 in mode 1, 1 in mode 2.
        /// </summary>
        private static byte maxValueByMode(int mode)
        {
            switch (mode)
            {
                case MODE_0: return 15; //1111
                case MODE_1: return 3; //0011
                case MODE_2: return 1; //0001
                default: throw new ApplicationException(String.Format("Current graphic mode value is not allowed. Mode {0}", mode));
            }

        }

        /// <summary>
        /// Pixels packed into one byte, which is 8 divided by the pen bits per pixel.
        /// </summary>
        private static int getPixelIncrement(int mode)
        {
            switch (mode)
            {
                case MODE_0: return 2;
                case MODE_1: return 4;
                case MODE_2: return 8;
                default: throw new ApplicationException(String.Format("Current graphic mode value is not allowed. Mode {0}", mode));
            }
        }

        /// <summary>
        /// Without /bn, returns the file name minus its extension and resets _tileCount, so each
        /// image numbers its tiles from 0; with /bn, returns the shared name and the counter keeps
        /// running.
        /// </summary>
        private static string getTileBaseName(string cpcImgPath)
        {
            string fileName;

            if (String.IsNullOrEmpty(_argValues.BaseName))
            {
                fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(cpcImgPath));
                _tileCount = 0;
            }
            else
            {
                fileName = _argValues.BaseName;
            }

            return fileName;
        }

        /// <summary>
        /// Picks the palette index closest to col among the first 16, 4 or 2 entries for the mode.
        /// The strict &lt; keeps the lower index on a tie: (10,10,10) is equally far from (0,0,0)
        /// at 0 and (20,20,20) at 1, so it gets 0. A palette shorter than the mode needs makes the
        /// index throw, which generateAsm catches.
        /// </summary>
        private static byte minimumDistance(System.Drawing.Color col)
        {
            double dist = Double.MaxValue;
            byte pos = 0;
            int cant;

            switch (_argValues.Mode)
            {
                case MODE_0: cant = 16; break; //0-15 (0-F)
                case MODE_1: cant = 4; break; //0-3 (0-3)
                case MODE_2: cant = 2; break; //0-1 (0-1)
                default: throw new ApplicationException(String.Format("Current graphic mode value is not allowed. Mode {0}", _argValues.Mode));
            }
            

            for (int i = 0; i < cant; i++)
            {
                System.Drawing.Color act = _colorArray[i];
                double aux = distance(col, act);

                if (aux < dist)
                {
                    pos = (byte)i;
                    dist = aux;
                }
            }

            return pos;
        }

        /// <summary>
        /// Euclidean distance in RGB, ignoring alpha; the largest sum of squares, 3 × 255², fits
        /// easily in an int.
        /// </summary>
        private static double distance(System.Drawing.Color col1, System.Drawing.Color col2)
        {
            int r = col1.R - col2.R;
            int g = col1.G - col2.G;
            int b = col1.B - col2.B;

            return Math.Sqrt(r * r + g * g + b * b);
        }

        /// <summary>
        /// Packs two mode 0 pens, taking their bits in the order 0, 2, 1, 3 and alternating between
        /// the pixels from the top bit down, so the first pixel fills 0x80, 0x20, 0x08 and 0x02 and
        /// the second fills 0x40, 0x10, 0x04 and 0x01. For pens 1 and 2, bit 0 of the first gives
        /// 0x80 and bit 1 of the second gives 0x04, so the byte is 0x84.
        /// </summary>
        private static byte combineColData(byte bCol1, byte bCol2)
        {
            byte[] col = new byte[] { 0x01, 0x04, 0x02, 0x08 };
            byte cOut = 0;
            byte actBit = 0x80;
            byte colRes = 0;

            for (int i = 0; i < 4; i++)
            {
                cOut = col[i];

                byte b1 = (byte)(bCol1 & cOut);
                byte b2 = (byte)(bCol2 & cOut);

                if (b1 != 0) colRes |= actBit;

                actBit >>= 1;

                if (b2 != 0) colRes |= actBit;

                actBit >>= 1;
            }

            return colRes;
        }

        /// <summary>
        /// Packs four mode 1 pens: bit 0 of pixels 1 to 4 fills the high nibble from the top bit
        /// down, and bit 1 fills the low nibble the same way. Pens 1, 2, 3, 0 give 0xA0 from bit 0
        /// (pixels 1 and 3) and 0x06 from bit 1 (pixels 2 and 3), so the byte is 0xA6.
        /// </summary>
        private static byte combineColData(byte bCol1, byte bCol2, byte bCol3, byte bCol4)
        {
            byte[] col = new byte[] { 0x01, 0x02 };
            byte cOut = 0;
            byte actBit = 0x80;
            byte colRes = 0;

            for (int i = 0; i < 2; i++)
            {
                cOut = col[i];

                byte b1 = (byte)(bCol1 & cOut);
                byte b2 = (byte)(bCol2 & cOut);
                byte b3 = (byte)(bCol3 & cOut);
                byte b4 = (byte)(bCol4 & cOut);

                if (b1 != 0) colRes |= actBit;

                actBit >>= 1;

                if (b2 != 0) colRes |= actBit;

                actBit >>= 1;

                if (b3 != 0) colRes |= actBit;

                actBit >>= 1;

                if (b4 != 0) colRes |= actBit;

                actBit >>= 1;
            }

            return colRes;
        }

        /// <summary>
        /// Packs eight mode 2 pens using only bit 0 of each, with the first pixel in the top bit;
        /// pens 1, 0, 0, 0, 0, 0, 0, 1 give 0x81, and any higher bits are ignored.
        /// </summary>
        private static byte combineColData(byte bCol1, byte bCol2, byte bCol3, byte bCol4, byte bCol5, byte bCol6, byte bCol7, byte bCol8)
        {
            byte cOut = 0x01;

            byte actBit = 0x80;
            byte colRes = 0;

            byte b1 = (byte)(bCol1 & cOut);
            byte b2 = (byte)(bCol2 & cOut);
            byte b3 = (byte)(bCol3 & cOut);
            byte b4 = (byte)(bCol4 & cOut);
            byte b5 = (byte)(bCol5 & cOut);
            byte b6 = (byte)(bCol6 & cOut);
            byte b7 = (byte)(bCol7 & cOut);
            byte b8 = (byte)(bCol8 & cOut);

            if (b1 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b2 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b3 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b4 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b5 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b6 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b7 != 0) colRes |= actBit;

            actBit >>= 1;

            if (b8 != 0) colRes |= actBit;

            actBit >>= 1;

            return colRes;
        }
    }
}
