using System;
using System.Collections.Generic;

namespace Img2CPC.Parser
{
    // The settings taken from the command line, holding the defaults of the switches not given.
    class ArgumentValues
    {
        // -1 processes the whole image width or height as one tile.
        public int TileWidth = -1;
        public int TileHeight = -1;
        public int Mode = 0;
        public string OutputFileName = "gfx.h";
        public string BaseName = "";
        // Screen width in bytes used by compiled sprites.
        public int ScreenWidth = 80;
        public bool GenBMP = false;
        public bool GenMasks = false;
        public bool InterlaceMasks = false;
        public bool FlipLUT = false;
        public bool CompiledSprites = false;
        public bool BackBufferCompiled = false;
        public List<string> Files = new List<string>();
    }
}
