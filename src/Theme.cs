/*
 * Holds the interface color palettes. For maps a theme name to one of three factory methods, each
 * of which fills every field in a new Theme through an object initializer. The fields group into
 * base surfaces and text, status colors, gradient pairs for the primary button in its normal,
 * hover and pressed states, secondary and disabled button colors, and the progress bar. Any name
 * For does not recognize, including null, gets the gold palette.
 */
using System.Drawing;

namespace L2Launcher
{
    /// <summary>
    /// A plain set of colors with no behavior. Each call to a factory returns a new instance, so
    /// changing one palette leaves the others alone.
    /// </summary>
    class Theme
    {
        /// <summary>
        /// Window background, panel fill, divider lines, header tint, accent, main text and
        /// secondary text.
        /// </summary>
        public Color Bg, Panel, Line, HeaderTop, Accent, Text, Muted;
        /// <summary>
        /// Colors for success and error messages.
        /// </summary>
        public Color Ok, Error;
        /// <summary>
        /// Primary button: top and bottom gradient colors for normal, hover and pressed, plus
        /// border and label color.
        /// </summary>
        public Color PlayTop, PlayBottom, PlayHoverTop, PlayHoverBottom,
                     PlayDownTop, PlayDownBottom, PlayBorder, PlayText;
        /// <summary>
        /// Secondary buttons have normal and hover gradients and a border, but no pressed pair and
        /// no text color of their own.
        /// </summary>
        public Color SecondTop, SecondBottom, SecondHoverTop, SecondHoverBottom, SecondBorder;
        /// <summary>
        /// Gradient, border and label used for any button while it is disabled.
        /// </summary>
        public Color DisabledTop, DisabledBottom, DisabledBorder, DisabledText;
        /// <summary>
        /// The progress bar's empty track and the two ends of its fill gradient.
        /// </summary>
        public Color BarTrack, BarFrom, BarTo;

        /// <summary>
        /// The name is trimmed and lowercased first. "azul" and "blue" give Blue and "blade" gives
        /// Blade; any other value, including null, empty or the Config default "dourado", goes to
        /// the default branch and gets Gold.
        /// </summary>
        public static Theme For(string name)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "azul":
                case "blue":
                    return Blue();
                case "blade":
                    return Blade();
                default:
                    return Gold();
            }
        }

        /// <summary>
        /// Written in hex, but it sets the same fields as the other two palettes.
        /// </summary>
        static Theme Blade()
        {
            return new Theme
            {
                Bg = Color.FromArgb(0x16, 0x14, 0x13),
                Panel = Color.FromArgb(0x20, 0x1c, 0x1b),
                Line = Color.FromArgb(0x48, 0x3c, 0x2e),
                HeaderTop = Color.FromArgb(0x2c, 0x26, 0x21),
                Accent = Color.FromArgb(0xff, 0xb7, 0x51),
                Text = Color.FromArgb(0xf5, 0xee, 0xe4),
                Muted = Color.FromArgb(0xae, 0xa5, 0x99),
                Ok = Color.FromArgb(0x76, 0xd0, 0x8a),
                Error = Color.FromArgb(0xee, 0x6c, 0x6c),
                PlayTop = Color.FromArgb(0xf4, 0xc7, 0x86),
                PlayBottom = Color.FromArgb(0xc6, 0x9c, 0x60),
                PlayHoverTop = Color.FromArgb(0xff, 0xd8, 0x9c),
                PlayHoverBottom = Color.FromArgb(0xdc, 0xaf, 0x6e),
                PlayDownTop = Color.FromArgb(0xcc, 0xa2, 0x66),
                PlayDownBottom = Color.FromArgb(0xa6, 0x80, 0x4c),
                PlayBorder = Color.FromArgb(0xe8, 0xd1, 0xa6),
                PlayText = Color.FromArgb(0x29, 0x21, 0x20),
                SecondTop = Color.FromArgb(0x2c, 0x28, 0x26),
                SecondBottom = Color.FromArgb(0x22, 0x1f, 0x1e),
                SecondHoverTop = Color.FromArgb(0x3a, 0x34, 0x30),
                SecondHoverBottom = Color.FromArgb(0x2c, 0x28, 0x26),
                SecondBorder = Color.FromArgb(0x5a, 0x4c, 0x3a),
                DisabledTop = Color.FromArgb(0x2a, 0x26, 0x24),
                DisabledBottom = Color.FromArgb(0x24, 0x21, 0x1f),
                DisabledBorder = Color.FromArgb(0x3c, 0x37, 0x34),
                DisabledText = Color.FromArgb(0x6e, 0x66, 0x60),
                BarTrack = Color.FromArgb(0x28, 0x24, 0x23),
                BarFrom = Color.FromArgb(0xc6, 0x8c, 0x3c),
                BarTo = Color.FromArgb(0xff, 0xc4, 0x6e)
            };
        }

        /// <summary>
        /// The default palette, also used for every unrecognized theme name.
        /// </summary>
        static Theme Gold()
        {
            return new Theme
            {
                Bg = Color.FromArgb(15, 15, 19),
                Panel = Color.FromArgb(23, 23, 29),
                Line = Color.FromArgb(62, 52, 36),
                HeaderTop = Color.FromArgb(34, 29, 21),
                Accent = Color.FromArgb(218, 178, 98),
                Text = Color.FromArgb(222, 222, 228),
                Muted = Color.FromArgb(128, 128, 140),
                Ok = Color.FromArgb(118, 208, 138),
                Error = Color.FromArgb(238, 108, 108),

                PlayTop = Color.FromArgb(224, 184, 102),
                PlayBottom = Color.FromArgb(160, 118, 48),
                PlayHoverTop = Color.FromArgb(242, 206, 128),
                PlayHoverBottom = Color.FromArgb(182, 136, 60),
                PlayDownTop = Color.FromArgb(190, 148, 70),
                PlayDownBottom = Color.FromArgb(140, 100, 40),
                PlayBorder = Color.FromArgb(250, 218, 146),
                PlayText = Color.FromArgb(34, 24, 10),

                SecondTop = Color.FromArgb(32, 32, 38),
                SecondBottom = Color.FromArgb(26, 26, 32),
                SecondHoverTop = Color.FromArgb(44, 42, 48),
                SecondHoverBottom = Color.FromArgb(34, 32, 38),
                SecondBorder = Color.FromArgb(74, 64, 46),

                DisabledTop = Color.FromArgb(38, 38, 44),
                DisabledBottom = Color.FromArgb(32, 32, 38),
                DisabledBorder = Color.FromArgb(54, 54, 62),
                DisabledText = Color.FromArgb(98, 98, 108),

                BarTrack = Color.FromArgb(34, 34, 42),
                BarFrom = Color.FromArgb(150, 108, 44),
                BarTo = Color.FromArgb(240, 204, 122)
            };
        }

        /// <summary>
        /// The only palette whose primary button label is pure white.
        /// </summary>
        static Theme Blue()
        {
            return new Theme
            {
                Bg = Color.FromArgb(9, 13, 22),
                Panel = Color.FromArgb(14, 20, 33),
                Line = Color.FromArgb(30, 50, 80),
                HeaderTop = Color.FromArgb(14, 32, 62),
                Accent = Color.FromArgb(84, 164, 255),
                Text = Color.FromArgb(226, 232, 242),
                Muted = Color.FromArgb(120, 136, 162),
                Ok = Color.FromArgb(100, 214, 150),
                Error = Color.FromArgb(242, 110, 110),

                PlayTop = Color.FromArgb(72, 152, 255),
                PlayBottom = Color.FromArgb(26, 92, 204),
                PlayHoverTop = Color.FromArgb(102, 174, 255),
                PlayHoverBottom = Color.FromArgb(40, 112, 226),
                PlayDownTop = Color.FromArgb(46, 118, 220),
                PlayDownBottom = Color.FromArgb(20, 72, 160),
                PlayBorder = Color.FromArgb(150, 200, 255),
                PlayText = Color.White,

                SecondTop = Color.FromArgb(20, 28, 44),
                SecondBottom = Color.FromArgb(15, 21, 35),
                SecondHoverTop = Color.FromArgb(26, 38, 60),
                SecondHoverBottom = Color.FromArgb(19, 28, 46),
                SecondBorder = Color.FromArgb(40, 62, 98),

                DisabledTop = Color.FromArgb(24, 30, 44),
                DisabledBottom = Color.FromArgb(20, 26, 38),
                DisabledBorder = Color.FromArgb(38, 48, 66),
                DisabledText = Color.FromArgb(88, 100, 122),

                BarTrack = Color.FromArgb(24, 32, 50),
                BarFrom = Color.FromArgb(28, 86, 190),
                BarTo = Color.FromArgb(104, 184, 255)
            };
        }
    }
}
