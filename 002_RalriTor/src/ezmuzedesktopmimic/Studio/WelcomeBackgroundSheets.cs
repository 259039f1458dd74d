using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace RalriTor.Data
{
    /// <summary>
    /// Geometry and tuning values for the welcome-screen background sheets.
    /// </summary>
    public static class WelcomeBackgroundSheets
    {
        /// <summary>Asset name of sheet 0; sheets are Asset + index.</summary>
        public const string Asset = "WelcomeBackground";
        public const int Frames = 433;                    // frames the sheets hold
        /// <summary>
        /// 24000/1001 is about 23.976 fps, so 433 frames play for about 18.06 seconds.
        /// </summary>
        public const double FramesPerSecond = 24000.0 / 1001.0;
        /// <summary>
        /// Ten 192 px columns make 1920 px and eighteen 108 px rows make 1944 px, both within
        /// SheetSize. Each sheet holds 180 cells.
        /// </summary>
        public const int Columns = 10, Rows = 18;         // grid geometry
        public const int CellWidth = 192, CellHeight = 108; // per-frame grid cell, px
        public const int SheetSize = 2048;                // square sheet edge, px
        /// <summary>
        /// Two sheets give only 360 cells, too few for 433 frames.
        /// </summary>
        public const int Sheets = 3;                      // 540 cells > 433 frames

        public const int Blur = 3;
        public const int AcrylicBlur = 4;                 // heavier footer pass
        public const int AcrylicDownsample = 4;           // 960x540 -> 240x135 frosted source
        public const float AcrylicGrain = 0.10f;
        public const float BackdropDarkness = 0.60f;
        public const float AcrylicDarkenBody = 0.70f, AcrylicDarkenFooter = 0.78f;
        public const float AcrylicTintDark = 0.22f;
        public const float AcrylicTintLight = 0.82f;
    }

}
