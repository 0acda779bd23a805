/*
 * Draws an on-screen Spectrum keyboard as a borderless, rounded window and turns mouse clicks on
 * its background picture into key presses and releases on m_spectrum. initKeys builds 40 hit
 * rectangles, each with eight labels; MouseMove hit-tests the pointer, shades the key under it and
 * has showKeyText pick a label from values read out of m_spectrum.mem, while MouseDown and MouseUp
 * press and release keys through MousePressKey. CAPS SHIFT and SYMBOL SHIFT latch: a click toggles
 * them and the release of another key clears them, and each Paint shows dark panels over latched
 * shifts. Physical key events go on to _frmTV.PressKey, and a timer fades the window's opacity in
 * or out.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace cSharpSpectrum
{
    public partial class frmKeyboard : Form
    {
        /// <summary>
        /// Receives every emulated key press and release, and its mem array is read by showKeyText
        /// to decide which label set a key shows.
        /// </summary>
        private Spectrum m_spectrum;
        /// <summary>
        /// Only used to forward physical keyboard events from KeyDown and KeyUp.
        /// </summary>
        private frmTV _frmTV;
        /// <summary>
        /// Ticks every 30 ms while a fade runs; timerFade_Tick turns it off again once opacity
        /// reaches its end value.
        /// </summary>
        private Timer timerFade = new Timer();
        /// <summary>
        /// Direction of the running fade: true raises opacity, false lowers it. timerFade_Tick sets
        /// it back to false when a fade-in completes.
        /// </summary>
        bool fadeIn = true;

        /// <summary>
        /// Used only with ReleaseCapture in MouseDown, to let a press on the bare background drag
        /// this borderless window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        [DllImportAttribute("user32.dll", EntryPoint = "ReleaseCapture", CharSet = CharSet.Auto)]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Set on every left press and cleared again if the press lands on the minimise area or a
        /// key, so only a press that hits neither starts a window drag.
        /// </summary>
        bool bIsDragging;
        System.Drawing.Point oldMouse;
        /// <summary>
        /// Created once and kept; shading drawn through it is not part of Paint, so any repaint
        /// erases it, which is how Refresh removes a highlight.
        /// </summary>
        Graphics formGraphics;
        /// <summary>
        /// Latched shift states. MousePressKey toggles them on clicks of keys 38 and 30, MouseUp
        /// and KeyUp clear them, and Paint mirrors them into the overlay panels' visibility.
        /// </summary>
        bool is_SymbolShift_Down;
        bool is_CapsShift_Down;

        #region RECT class
        /// <summary>
        /// Mutable rectangle used for hit testing; setRect overwrites all four values at once.
        /// </summary>
        public class RECT
        {
            public int X
            {
                get { return x; }
            }
            public int Y
            {
                get { return y; }
            }
            public int Width
            {
                get { return width; }
            }
            public int Height
            {
                get { return height; }
            }
            private int x;
            private int y;
            private int width;
            private int height;

            public void setRect(int x1, int y1, int w, int h)
            {
                x = x1;
                y = y1;
                width = w;
                height = h;
            }
            public Rectangle get()
            {
                return new Rectangle(x, y, width, height);
            }
            /// <summary>
            /// Half-open test: the left and top edges count as inside, the right and bottom edges
            /// do not. For a rect at (36,115) of width 47, x from 36 to 82 hits and 83 misses.
            /// </summary>
            public bool PtInRect(Point p)
            {
                int xx = p.X - x;
                int yy = p.Y - y;
                return (xx < width && xx >= 0 && yy < height && yy >= 0);
            }
        }
        #endregion //RECT class

        #region ZxKey
        /// <summary>
        /// One on-screen key: its hit area plus the text shown for it in each KeyboardMode.
        /// </summary>
        public class ZxKey
        {
            /// <summary>
            /// Indexed by the integer value of a KeyboardMode member, so E is slot 0, K is slot 2
            /// and L_Caps is slot 7.
            /// </summary>
            public string[] labels = new string[8];
            public RECT rect = new RECT();
        }
        /// <summary>
        /// Index is row times 10 plus column, rows top to bottom: 0–9 is the number row, 30 is CAPS
        /// SHIFT, 38 SYMBOL SHIFT and 39 BREAK SPACE.
        /// </summary>
        ZxKey[] zKeys = new ZxKey[40];
        #endregion //ZxKey class

        #region KeyboardMode
        /// <summary>
        /// The member order matters: showKeyText converts the chosen member to int and uses it
        /// directly as the labels index.
        /// </summary>
        enum KeyboardMode { E, C, K, KLC_SS, E_SS_Caps, G, L, L_Caps };
        /// <summary>
        /// Colour choice for the label text: grey, red or green.
        /// </summary>
        enum setCols { NORMAL, E_RED, E_GREEN };
        #endregion

        /// <summary>
        /// Small area near the top right; a left press inside it starts a fade-out instead of a key
        /// press or a drag.
        /// </summary>
        RECT minButton = new RECT();
        /// <summary>
        /// Index of the key under the pointer or being pressed, -1 for none. MouseMove sets it only
        /// while the button is up, MouseDown sets it on a hit, MouseUp resets it to -1.
        /// </summary>
        int currentKey = -1;
        /// <summary>
        /// Value of currentKey after the previous MouseMove, so leaving a key refreshes the form
        /// once instead of on every move over the background.
        /// </summary>
        int oldKey = -1;

        public frmKeyboard(Spectrum instance, frmTV fTV)
        {
            InitializeComponent();
            this.m_spectrum = instance;
            this._frmTV = fTV;
            // Drawing surface for key shading, obtained once for the life of the form.
            formGraphics = this.CreateGraphics();
            
            initKeys();

            minButton.setRect(675, 38, 38, 24);
            // Black with alpha 150 darkens the key picture underneath, marking a latched shift
            // key.
            panCapsShift.BackColor = Color.FromArgb(150, Color.Black);
            panSymbolShift.BackColor = Color.FromArgb(150, Color.Black);
            // Starts fully transparent; startFade(true) then brings it up.
            this.Opacity = 0;
            timerFade.Interval = 30;
            timerFade.Tick += new System.EventHandler(timerFade_Tick);
        }

        #region initKeys()
        /// <summary>
        /// Builds all 40 hit rectangles row by row, each row using its own pitch and left offset to
        /// follow the staggered keys in the picture. Example: on the first row column 3 gives
        /// (int)(3 * 65.7) + 36 = 197 + 36 = 233.
        /// </summary>
        private void initKeys()
        {
            // rows 1 and 2
            int nKey = 0;
            for (int row = 0; row < 10; row++)                          // 10 keys on first row
            {
                zKeys[nKey] = new ZxKey();
                // The loop variable counts columns; nKey keeps running across all four loops, so
                // this row fills indices 0–9 and the next one 10–19.
                zKeys[nKey].rect.setRect((int)(row * 65.7) + 36, 115, 47, 32);
                nKey++;
            }

            for (int row = 0; row < 10; row++)                          // 10 keys on second row
            {
                zKeys[nKey] = new ZxKey();
                zKeys[nKey].rect.setRect((int)(row * 65.7) + 60, 180, 47, 32);
                nKey++;
            }

            // rows 3 and 4
            for (int row = 0; row < 10; row++)                          // 10 keys on third row
            {
                zKeys[nKey] = new ZxKey();
                // Third row uses a 66.7 pitch from x 77, filling indices 20–29.
                zKeys[nKey].rect.setRect((int)(row * 66.7) + 77, 244, 47, 32);
                nKey++;
            }

            // The bottom row has two wider keys: column 0 is 60 wide at x 36, and column 9 is 76
            // wide at (int)(9 * 66.5) + 49 = 598 + 49 = 647.
            for (int row = 0; row < 10; row++)                          // 10 keys on fourth row
            {
                int keyY = 308;

                if (row == 0)
                {
                    zKeys[nKey] = new ZxKey();
                    zKeys[nKey].rect.setRect(36, keyY, 60, 32);
                    nKey++;
                }
                else if (row == 9)
                {
                    zKeys[nKey] = new ZxKey();
                    zKeys[nKey].rect.setRect((int)(row * 66.5) + 49, keyY, 76, 32);
                    nKey++;
                }
                else
                {
                    zKeys[nKey] = new ZxKey();
                    zKeys[nKey].rect.setRect((int)(row * 66.5) + 49, keyY, 47, 32);
                    nKey++;
                }
            }

            #region labels

            // Slots follow KeyboardMode order: E, C, K, KLC_SS, E_SS_Caps, G, L, L_Caps.
            zKeys[0].labels[0]      = "BLUE";
            zKeys[0].labels[1]      = "1";
            zKeys[0].labels[2]      = "1";
            zKeys[0].labels[3]      = "!";
            zKeys[0].labels[4]      = "DEF FN";
            zKeys[0].labels[5]      = "[Grfx.1]";
            zKeys[0].labels[6]      = "1";
            zKeys[0].labels[7]      = "EDIT";

            zKeys[1].labels[0]      = "RED";
            zKeys[1].labels[1]      = "2";
            zKeys[1].labels[2]      = "2";
            zKeys[1].labels[3]      = "@";
            zKeys[1].labels[4]      = "FN";
            zKeys[1].labels[5]      = "[Grfx.2]";
            zKeys[1].labels[6]      = "2";
            zKeys[1].labels[7]      = "CAPS LOCK";

            zKeys[2].labels[0]      = "MAGENTA";
            zKeys[2].labels[1]      = "3";
            zKeys[2].labels[2]      = "3";
            zKeys[2].labels[3]      = "#";
            zKeys[2].labels[4]      = "LINE";
            zKeys[2].labels[5]      = "[Grfx.3]";
            zKeys[2].labels[6]      = "3";
            zKeys[2].labels[7]      = "TRUE VIDEO";

            zKeys[3].labels[0]      = "GREEN";
            zKeys[3].labels[1]      = "4";
            zKeys[3].labels[2]      = "4";
            zKeys[3].labels[3]      = "$";
            zKeys[3].labels[4]      = "OPEN#";
            zKeys[3].labels[5]      = "[Grfx.4]";
            zKeys[3].labels[6]      = "4";
            zKeys[3].labels[7]      = "INV VIDEO";

            zKeys[4].labels[0]      = "CYAN";
            zKeys[4].labels[1]      = "5";
            zKeys[4].labels[2]      = "5";
            zKeys[4].labels[3]      = "%";
            zKeys[4].labels[4]      = "CLOSE#";
            zKeys[4].labels[5]      = "[Grfx.5]";
            zKeys[4].labels[6]      = "5";
            zKeys[4].labels[7]      = "[LeftArrow]";

            zKeys[5].labels[0]      = "YELLOW";
            zKeys[5].labels[1]      = "6";
            zKeys[5].labels[2]      = "6";
            // A Label treats a single & as a mnemonic marker, so "&&" is needed for one & to be
            // displayed.
            zKeys[5].labels[3]      = "&&";
            zKeys[5].labels[4]      = "MOVE";
            zKeys[5].labels[5]      = "[Grfx.6]";
            zKeys[5].labels[6]      = "6";
            zKeys[5].labels[7]      = "[DownArrow]";

            zKeys[6].labels[0]      = "WHITE";
            zKeys[6].labels[1]      = "7";
            zKeys[6].labels[2]      = "7";
            zKeys[6].labels[3]      = "'";
            zKeys[6].labels[4]      = "ERASE";
            zKeys[6].labels[5]      = "[Grfx.7]";
            zKeys[6].labels[6]      = "7";
            zKeys[6].labels[7]      = "[UpArrow]";

            // Keys 7 and 8 have an empty E-mode slot, so nothing is shown for them in E mode
            // without shifts.
            zKeys[7].labels[0]      = "";
            zKeys[7].labels[1]      = "8";
            zKeys[7].labels[2]      = "8";
            zKeys[7].labels[3]      = "(";
            zKeys[7].labels[4]      = "POINT";
            zKeys[7].labels[5]      = "[Grfx.8]";
            zKeys[7].labels[6]      = "8";
            zKeys[7].labels[7]      = "[RightArrow]";

            zKeys[8].labels[0]      = "";
            zKeys[8].labels[1]      = "9";
            zKeys[8].labels[2]      = "9";
            zKeys[8].labels[3]      = ")";
            zKeys[8].labels[4]      = "CAT";
            zKeys[8].labels[5]      = "[GRAPHICS OFF]";
            zKeys[8].labels[6]      = "9";
            zKeys[8].labels[7]      = "[GRAPHICS]";

            zKeys[9].labels[0]      = "BLACK";
            zKeys[9].labels[1]      = "0";
            zKeys[9].labels[2]      = "0";
            zKeys[9].labels[3]      = "_";
            zKeys[9].labels[4]      = "FORMAT";
            zKeys[9].labels[5]      = "[DELETE]";
            zKeys[9].labels[6]      = "0";
            zKeys[9].labels[7]      = "[DELETE]";

            zKeys[10].labels[0]     = "SIN";
            zKeys[10].labels[1]     = "Q";
            zKeys[10].labels[2]     = "PLOT";
            zKeys[10].labels[3]     = "<=";
            zKeys[10].labels[4]     = "ASN";
            zKeys[10].labels[5]     = "Q";
            zKeys[10].labels[6]     = "q";
            zKeys[10].labels[7]     = "Q";

            zKeys[11].labels[0]     = "COS";
            zKeys[11].labels[1]     = "W";
            zKeys[11].labels[2]     = "DRAW";
            zKeys[11].labels[3]     = "<>";
            zKeys[11].labels[4]     = "ACS";
            zKeys[11].labels[5]     = "INKEY$";
            zKeys[11].labels[6]     = "w";
            zKeys[11].labels[7]     = "W";

            zKeys[12].labels[0]     = "TAN";
            zKeys[12].labels[1]     = "E";
            zKeys[12].labels[2]     = "REM";
            zKeys[12].labels[3]     = ">=";
            zKeys[12].labels[4]     = "ATN";
            zKeys[12].labels[5]     = "E";
            zKeys[12].labels[6]     = "e";
            zKeys[12].labels[7]     = "E";

            zKeys[13].labels[0]     = "INT";
            zKeys[13].labels[1]     = "R";
            zKeys[13].labels[2]     = "RUN";
            zKeys[13].labels[3]     = "<";
            zKeys[13].labels[4]     = "VERIFY";
            zKeys[13].labels[5]     = "R";
            zKeys[13].labels[6]     = "r";
            zKeys[13].labels[7]     = "R";

            zKeys[14].labels[0]     = "RND";
            zKeys[14].labels[1]     = "T";
            zKeys[14].labels[2]     = "RANDOMIZE";
            zKeys[14].labels[3]     = ">";
            zKeys[14].labels[4]     = "MERGE";
            zKeys[14].labels[5]     = "T";
            zKeys[14].labels[6]     = "t";
            zKeys[14].labels[7]     = "T";

            zKeys[15].labels[0]     = "STR$";
            zKeys[15].labels[1]     = "Y";
            zKeys[15].labels[2]     = "RETURN";
            zKeys[15].labels[3]     = "AND";
            zKeys[15].labels[4]     = "[";
            zKeys[15].labels[5]     = "FN";
            zKeys[15].labels[6]     = "y";
            zKeys[15].labels[7]     = "Y";

            zKeys[16].labels[0]     = "CHR$";
            zKeys[16].labels[1]     = "U";
            zKeys[16].labels[2]     = "IF";
            zKeys[16].labels[3]     = "OR";
            zKeys[16].labels[4]     = "]";
            zKeys[16].labels[5]     = "U";
            zKeys[16].labels[6]     = "u";
            zKeys[16].labels[7]     = "U";

            zKeys[17].labels[0]     = "CODE";
            zKeys[17].labels[1]     = "I";
            zKeys[17].labels[2]     = "INPUT";
            zKeys[17].labels[3]     = "AT";
            zKeys[17].labels[4]     = "IN";
            zKeys[17].labels[5]     = "I";
            zKeys[17].labels[6]     = "i";
            zKeys[17].labels[7]     = "I";

            zKeys[18].labels[0]     = "PEEK";
            zKeys[18].labels[1]     = "O";
            zKeys[18].labels[2]     = "POKE";
            zKeys[18].labels[3]     = ";";
            zKeys[18].labels[4]     = "OUT";
            zKeys[18].labels[5]     = "O";
            zKeys[18].labels[6]     = "o";
            zKeys[18].labels[7]     = "O";

            zKeys[19].labels[0]     = "TAB";
            zKeys[19].labels[1]     = "P";
            zKeys[19].labels[2]     = "PRINT";
            zKeys[19].labels[3]     = "\"";
            zKeys[19].labels[4]     = "(c)";
            zKeys[19].labels[5]     = "P";
            zKeys[19].labels[6]     = "p";
            zKeys[19].labels[7]     = "P";

            zKeys[20].labels[0]     = "READ";
            zKeys[20].labels[1]     = "A";
            zKeys[20].labels[2]     = "NEW";
            zKeys[20].labels[3]     = "STOP";
            zKeys[20].labels[4]     = "~";
            zKeys[20].labels[5]     = "A";
            zKeys[20].labels[6]     = "a";
            zKeys[20].labels[7]     = "A";

            zKeys[21].labels[0]     = "RESTORE";
            zKeys[21].labels[1]     = "S";
            zKeys[21].labels[2]     = "SAVE";
            zKeys[21].labels[3]     = "NOT";
            zKeys[21].labels[4]     = "|";
            zKeys[21].labels[5]     = "S";
            zKeys[21].labels[6]     = "s";
            zKeys[21].labels[7]     = "S";

            zKeys[22].labels[0]     = "DATA";
            zKeys[22].labels[1]     = "D";
            zKeys[22].labels[2]     = "DIM";
            zKeys[22].labels[3]     = "STEP";
            zKeys[22].labels[4]     = "\\";
            zKeys[22].labels[5]     = "D";
            zKeys[22].labels[6]     = "d";
            zKeys[22].labels[7]     = "D";

            zKeys[23].labels[0]     = "SGN";
            zKeys[23].labels[1]     = "F";
            zKeys[23].labels[2]     = "FOR";
            zKeys[23].labels[3]     = "TO";
            zKeys[23].labels[4]     = "{";
            zKeys[23].labels[5]     = "F";
            zKeys[23].labels[6]     = "f";
            zKeys[23].labels[7]     = "F";

            zKeys[24].labels[0]     = "ABS";
            zKeys[24].labels[1]     = "G";
            zKeys[24].labels[2]     = "GO TO";
            zKeys[24].labels[3]     = "THEN";
            zKeys[24].labels[4]     = "}";
            zKeys[24].labels[5]     = "G";
            zKeys[24].labels[6]     = "g";
            zKeys[24].labels[7]     = "G";

            zKeys[25].labels[0]     = "SQR";
            zKeys[25].labels[1]     = "H";
            zKeys[25].labels[2]     = "GO SUB";
            zKeys[25].labels[3]     = "^";
            zKeys[25].labels[4]     = "CIRCLE";
            zKeys[25].labels[5]     = "H";
            zKeys[25].labels[6]     = "h";
            zKeys[25].labels[7]     = "H";

            zKeys[26].labels[0]     = "VAL";
            zKeys[26].labels[1]     = "J";
            zKeys[26].labels[2]     = "LOAD";
            zKeys[26].labels[3]     = "-";
            zKeys[26].labels[4]     = "VAL$";
            zKeys[26].labels[5]     = "J";
            zKeys[26].labels[6]     = "j";
            zKeys[26].labels[7]     = "J";

            zKeys[27].labels[0]     = "LEN";
            zKeys[27].labels[1]     = "K";
            zKeys[27].labels[2]     = "LIST";
            zKeys[27].labels[3]     = "+";
            zKeys[27].labels[4]     = "SCREEN$";
            zKeys[27].labels[5]     = "K";
            zKeys[27].labels[6]     = "k";
            zKeys[27].labels[7]     = "K";

            zKeys[28].labels[0]     = "USR";
            zKeys[28].labels[1]     = "L";
            zKeys[28].labels[2]     = "LET";
            zKeys[28].labels[3]     = "=";
            zKeys[28].labels[4]     = "ATTR";
            zKeys[28].labels[5]     = "L";
            zKeys[28].labels[6]     = "l";
            zKeys[28].labels[7]     = "L";

            // ENTER, both shifts and BREAK SPACE repeat the same text in all eight slots, so they
            // show the same label whatever the mode.
            zKeys[29].labels[0]     = "[ENTER]";
            zKeys[29].labels[1]     = "[ENTER]";
            zKeys[29].labels[2]     = "[ENTER]";
            zKeys[29].labels[3]     = "[ENTER]";
            zKeys[29].labels[4]     = "[ENTER]";
            zKeys[29].labels[5]     = "[ENTER]";
            zKeys[29].labels[6]     = "[ENTER]";
            zKeys[29].labels[7]     = "[ENTER]";

            zKeys[30].labels[0]     = "[CAPS SHIFT]";
            zKeys[30].labels[1]     = "[CAPS SHIFT]";
            zKeys[30].labels[2]     = "[CAPS SHIFT]";
            zKeys[30].labels[3]     = "[CAPS SHIFT]";
            zKeys[30].labels[4]     = "[CAPS SHIFT]";
            zKeys[30].labels[5]     = "[CAPS SHIFT]";
            zKeys[30].labels[6]     = "[CAPS SHIFT]";
            zKeys[30].labels[7]     = "[CAPS SHIFT]";

            zKeys[31].labels[0]     = "LN";
            zKeys[31].labels[1]     = "Z";
            zKeys[31].labels[2]     = "COPY";
            zKeys[31].labels[3]     = ":";
            zKeys[31].labels[4]     = "BEEP";
            zKeys[31].labels[5]     = "POINT";
            zKeys[31].labels[6]     = "z";
            zKeys[31].labels[7]     = "Z";

            zKeys[32].labels[0]     = "EXP";
            zKeys[32].labels[1]     = "X";
            zKeys[32].labels[2]     = "CLEAR";
            zKeys[32].labels[3]     = "£";
            zKeys[32].labels[4]     = "INK";
            zKeys[32].labels[5]     = "PI";
            zKeys[32].labels[6]     = "x";
            zKeys[32].labels[7]     = "X";

            zKeys[33].labels[0]     = "LPRINT";
            zKeys[33].labels[1]     = "C";
            zKeys[33].labels[2]     = "CONTINUE";
            zKeys[33].labels[3]     = "?";
            zKeys[33].labels[4]     = "PAPER";
            zKeys[33].labels[5]     = "C";
            zKeys[33].labels[6]     = "c";
            zKeys[33].labels[7]     = "C";

            zKeys[34].labels[0]     = "LLIST";
            zKeys[34].labels[1]     = "V";
            zKeys[34].labels[2]     = "CLS";
            zKeys[34].labels[3]     = "/";
            zKeys[34].labels[4]     = "FLASH";
            zKeys[34].labels[5]     = "RND";
            zKeys[34].labels[6]     = "v";
            zKeys[34].labels[7]     = "V";

            zKeys[35].labels[0]     = "BIN";
            zKeys[35].labels[1]     = "B";
            zKeys[35].labels[2]     = "BORDER";
            zKeys[35].labels[3]     = "*";
            zKeys[35].labels[4]     = "BRIGHT";
            zKeys[35].labels[5]     = "B";
            zKeys[35].labels[6]     = "b";
            zKeys[35].labels[7]     = "B";

            zKeys[36].labels[0]     = "INKEY$";
            zKeys[36].labels[1]     = "N";
            zKeys[36].labels[2]     = "NEXT";
            zKeys[36].labels[3]     = ",";
            zKeys[36].labels[4]     = "OVER";
            zKeys[36].labels[5]     = "N";
            zKeys[36].labels[6]     = "n";
            zKeys[36].labels[7]     = "N";

            zKeys[37].labels[0]     = "PI";
            zKeys[37].labels[1]     = "M";
            zKeys[37].labels[2]     = "PAUSE";
            zKeys[37].labels[3]     = ".";
            zKeys[37].labels[4]     = "INVERSE";
            zKeys[37].labels[5]     = "M";
            zKeys[37].labels[6]     = "m";
            zKeys[37].labels[7]     = "M";

            zKeys[38].labels[0]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[1]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[2]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[3]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[4]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[5]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[6]     = "[SYMBOL SHIFT]";
            zKeys[38].labels[7]     = "[SYMBOL SHIFT]";

            zKeys[39].labels[0]     = "[BREAK SPACE]";
            zKeys[39].labels[1]     = "[BREAK SPACE]";
            zKeys[39].labels[2]     = "[BREAK SPACE]";
            zKeys[39].labels[3]     = "[BREAK SPACE]";
            zKeys[39].labels[4]     = "[BREAK SPACE]";
            zKeys[39].labels[5]     = "[BREAK SPACE]";
            zKeys[39].labels[6]     = "[BREAK SPACE]";
            zKeys[39].labels[7]     = "[BREAK SPACE]";

            #endregion //labels
        }
        #endregion

        /// <summary>
        /// Shades a key by filling it with alpha-110 black straight onto the screen; nothing
        /// records it, so the next repaint wipes it out. The brush is disposed at once.
        /// </summary>
        private void highlightKey(Rectangle rect)
        {
            SolidBrush shadeBrush = new SolidBrush(Color.FromArgb(110, Color.Black));
            formGraphics.FillRectangle(shadeBrush, rect);
            shadeBrush.Dispose();
        }

        /// <summary>
        /// Chooses a KeyboardMode and a text colour, then shows that mode's label for keyID in
        /// label1. The mode comes from values in m_spectrum.mem plus the two latched shifts; the
        /// colour comes from flags, except for number keys in K mode.
        /// </summary>
        private void showKeyText(int keyID)
        {
            setCols flags = setCols.NORMAL;
            KeyboardMode kMode;

            // The value at this address picks the branch: 0 goes to K, 1 to E and any other value
            // to G.
            int mode = m_spectrum.mem[23617];
            if (mode == 0)       // K
            {
                        #region K mode
                        // In this branch a latched symbol shift always turns the text red,
                        // whatever label set is chosen below.
                        if (is_SymbolShift_Down)    flags = setCols.E_RED;
                        else                        flags = setCols.NORMAL;

                        // When this byte is 12, letter-style sets (C, L, L_Caps or KLC_SS) are
                        // used instead of keyword labels.
                        if (m_spectrum.mem[23611] == 12)    // L
                        {
                            // With this caps-lock value a latched CAPS SHIFT changes nothing: C is
                            // shown unless symbol shift is latched.
                            if (m_spectrum.mem[23658] == 24 || m_spectrum.mem[23658] == 25)     // CAPS LOCK
                            {
                                if (is_SymbolShift_Down)    kMode = KeyboardMode.KLC_SS;
                                else                        kMode = KeyboardMode.C;
                            }
                            else
                            {
                                if (is_SymbolShift_Down)    kMode = KeyboardMode.KLC_SS;
                                else if (is_CapsShift_Down) kMode = KeyboardMode.L_Caps;
                                else                        kMode = KeyboardMode.L;
                            }
                        }
                        else
                        {
                            // Caps shift only changes the number row here. Over key 3 with caps
                            // latched this gives L_Caps, labels[7] "INV VIDEO"; over key 10 it
                            // stays K, labels[2] "PLOT".
                            if (is_SymbolShift_Down)                kMode = KeyboardMode.KLC_SS;
                            else if (is_CapsShift_Down && keyID < 10)   kMode = KeyboardMode.L_Caps;
                            else                                    kMode = KeyboardMode.K;
                        }

                        #endregion
            }
            else if (mode == 1)  // E
            {
                        #region E mode
                        // Symbol shift wins over caps shift: labels[4] in red.
                        if (is_SymbolShift_Down)
                        {
                            kMode = KeyboardMode.E_SS_Caps;
                            flags = setCols.E_RED;
                        }
                        else if (is_CapsShift_Down)
                        {
                            // With caps shift, number keys show the E text in grey, while letter
                            // keys switch to labels[4] in red, as symbol shift would.
                            if (keyID < 10)
                            {
                                kMode = KeyboardMode.E;
                            }
                            else
                            {
                                kMode = KeyboardMode.E_SS_Caps;
                                flags = setCols.E_RED;
                            }
                        }
                        else
                        {
                            // No shift: E text in green, e.g. "SIN" on key 10.
                            kMode = KeyboardMode.E;
                            flags = setCols.E_GREEN;
                        }
                        #endregion
            }
            else
            {
            #region G mode
                    // Any other mode value shows labels[5] in grey.
                    kMode = KeyboardMode.G;
                    flags = setCols.NORMAL;
            #endregion
            }


            // Convert.ToInt32 on an enum gives its underlying value, so L_Caps selects labels[7].
            label1.Text = zKeys[keyID].labels[Convert.ToInt32(kMode)];

            int greyShade = 180;
            Color transp = Color.FromKnownColor(KnownColor.Transparent);
            Color col = Color.FromArgb(255, greyShade, greyShade, greyShade);

            // Number keys in K mode are tinted to their colour: key 0 gets (0,0,180), key 1
            // (180,0,0), key 3 (0,180,0), keys 2, 4 and 5 the full Magenta, Cyan and Yellow, and
            // keys 6 to 9 the plain grey.
            if (keyID < 10 && kMode == KeyboardMode.K)
            {
                if (is_CapsShift_Down == false) label1.Text += " [INK]";
                else label1.Text += " [PAPER]";

                switch(keyID)
                {
                    case 0:     col = Color.FromArgb(255, 0, 0, greyShade);
                        break;
                    case 1:     col = Color.FromArgb(255, greyShade, 0, 0);
                        break;
                    case 2:     col = Color.FromArgb(255, Color.Magenta);
                        break;
                    case 3:     col = Color.FromArgb(255, 0, greyShade, 0);
                        break;
                    case 4:     col = Color.FromArgb(255, Color.Cyan);
                        break;
                    case 5:     col = Color.FromArgb(255, Color.Yellow);
                        break;
                    case 6:     col = Color.FromArgb(255, greyShade, greyShade, greyShade);
                        break;
                    default:    col = Color.FromArgb(255, greyShade, greyShade, greyShade);
                        break;
                }
            }
            else
            {
                // All other keys take the colour from flags as set above.
                if (flags == setCols.NORMAL)
                {
                    col = Color.FromArgb(255, greyShade, greyShade, greyShade);
                }
                else if (flags == setCols.E_RED)
                {
                    col = Color.FromArgb(255, greyShade, 0, 0);
                }
                else if (flags == setCols.E_GREEN)
                {
                    col = Color.FromArgb(255, 0, greyShade, 0);
                }
            }
            label1.ForeColor = col;
            label1.BackColor = transp;
        }

        /// <summary>
        /// A user close only minimises the window and keeps it alive; closes for any other reason
        /// go ahead.
        /// </summary>
        private void frmKeyboard_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Clips the window to a rounded rectangle with 30-pixel corner arcs, so the square corners
        /// are neither drawn nor clickable. Using Width - 2 also trims two pixels off the right
        /// edge.
        /// </summary>
        private void frmKeyboard_Load(object sender, EventArgs e)
        {
            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            int w = this.Width - 2;
            int h = this.Height;
            int x = 0;
            int y = 0;
            int diameter = 30;

            // Outer bounds
            gp.AddArc(x, y, diameter, diameter, 180, 90);
            // Arcs run clockwise from top-left (180°) through top-right (270°), bottom-right (0°)
            // and bottom-left (90°); CloseAllFigures joins them with straight edges.
            gp.AddArc(x + w - diameter, y, diameter, diameter, 270, 90);
            gp.AddArc(x + w - diameter, y + h - diameter, diameter, diameter, 0, 90);
            gp.AddArc(x, y + h - diameter, diameter, diameter, 90, 90);
            gp.CloseAllFigures();

            this.Region = new Region(gp);
        }

        /// <summary>
        /// Paint only syncs the overlay panels with the latches, so every Refresh updates them.
        /// </summary>
        private void frmKeyboard_Paint(object sender, PaintEventArgs e)
        {
            panCapsShift.Visible = is_CapsShift_Down;
            panSymbolShift.Visible = is_SymbolShift_Down;
        }

        /// <summary>
        /// Clicks on a visible panel go to the panel rather than the form's MouseDown and MouseUp.
        /// The panel was visible because the latch was on, so this toggles it off; Refresh then
        /// hides the panel.
        /// </summary>
        private void panCapsShift_MouseClick(object sender, MouseEventArgs e)
        {
            MousePressKey(true, 30);     // CAPS SHIFT
            this.Refresh();
        }

        private void panSymbolShift_MouseClick(object sender, MouseEventArgs e)
        {
            MousePressKey(true, 38);     // SYMBOL SHIFT
            this.Refresh();
        }

        /// <summary>
        /// A left press does one of three things: start a fade-out on the minimise area, press the
        /// key hit, or drag the window.
        /// </summary>
        private void frmKeyboard_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Point mouse = new Point(e.X, e.Y);

                bIsDragging = true;
                oldMouse = mouse;

                if (minButton.PtInRect(mouse))
                {
                    fadeIn = false;
                    timerFade.Enabled = true;
                    bIsDragging = false;
                }
                else
                {
                    for (int n = 0; n < 40; n++)
                    {
                        if (zKeys[n].rect.PtInRect(mouse))
                        {
                            highlightKey(zKeys[n].rect.get());
                            // currentKey is set to the key hit, even when no MouseMove came since
                            // MouseUp cleared it. MouseMove leaves it alone while the left button
                            // is held, so MouseUp releases that same index.
                            currentKey = n;
                            MousePressKey(true, currentKey);
                            bIsDragging = false;
                            break;
                        }
                    }
                }

                // Releasing the mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes
                // Windows treat the press as one on a title bar, so the borderless form follows
                // the mouse.
                if (bIsDragging == true)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, 0x2, 0);
                }
            }
        }

        /// <summary>
        /// Releases the pressed key and applies the latch rules. Example: click CAPS SHIFT, and its
        /// own MouseUp keeps the latch because currentKey is 30; click Q, and MouseUp calls
        /// KCAPS(false), then KQ(false).
        /// </summary>
        private void frmKeyboard_MouseUp(object sender, MouseEventArgs e)
        {
            // *** PROCESS KEY RELEASE VALUE ***
            if (is_SymbolShift_Down == true && is_CapsShift_Down == true)
            {
                // When both shifts are latched, the MouseUp of whichever was clicked second
                // releases both at once, and the checks below then find nothing latched.
                is_SymbolShift_Down = is_CapsShift_Down = false;
                m_spectrum.KSYMB(false);
                m_spectrum.KCAPS(false);
            }

            if (is_SymbolShift_Down == true && currentKey != 38)
            {
                is_SymbolShift_Down = false;
                m_spectrum.KSYMB(false);
            }
            else if (is_CapsShift_Down == true && currentKey != 30)
            {
                is_CapsShift_Down = false;
                m_spectrum.KCAPS(false);
            }

            // For keys 30 and 38 this release does nothing, since MousePressKey only acts on their
            // presses; for -1 no case matches.
            MousePressKey(false, currentKey);
            currentKey = -1;
            // Erases the key shading and lets Paint update the shift panels.
            this.Refresh();
        }

        private void frmKeyboard_MouseMove(object sender, MouseEventArgs e)
        {
            // While the left button is held, currentKey is kept as MouseDown set it, so MouseUp
            // releases the same key even if the pointer has moved.
            if (e.Button == MouseButtons.Left) return;

            Point mouse = new Point(e.X, e.Y);
            bool bMouseInKey = false;

            for (int n = 0; n < 40; n++)
            {
                if (zKeys[n].rect.PtInRect(mouse))
                {
                    if (currentKey != n)
                    {
                        // Flushes any pending repaint first, so a queued Paint cannot wipe the new
                        // shading right after it is drawn.
                        this.Update();
                        highlightKey(zKeys[n].rect.get());
                        showKeyText(n);
                    }
                    currentKey = n;
                    bMouseInKey = true;
                    break;
                }
            }

            // Keys are about 47 wide on a pitch of about 66, so moving between keys crosses a gap;
            // this branch erases the old shade and clears the label, running once per exit because
            // oldKey becomes -1.
            if (bMouseInKey == false && oldKey != -1)
            {
                this.Refresh();
                label1.Text = "";
                currentKey = -1;
            }
            oldKey = currentKey;
        }

        #region MousePressKey()
        /// <summary>
        /// Maps a zKeys index to the matching m_spectrum key call. Indices without a case,
        /// including -1, are ignored.
        /// </summary>
        private void MousePressKey(bool isDown, int keyID)
        {
            switch (keyID)
            {
                // The number row ends with 0, so index 9 is the 0 key and indices 0–8 are 1–9.
                case 9: m_spectrum.K0(isDown); break;
                case 0: m_spectrum.K1(isDown); break;
                case 1: m_spectrum.K2(isDown); break;
                case 2: m_spectrum.K3(isDown); break;
                case 3: m_spectrum.K4(isDown); break;
                case 4: m_spectrum.K5(isDown); break;
                case 5: m_spectrum.K6(isDown); break;
                case 6: m_spectrum.K7(isDown); break;
                case 7: m_spectrum.K8(isDown); break;
                case 8: m_spectrum.K9(isDown); break;
                
                // Letters are listed alphabetically, each pointing at its position in the QWERTY
                // layout, e.g. A is index 20 and Q is index 10.
                case 20: m_spectrum.KA(isDown); break;
                case 35: m_spectrum.KB(isDown); break;
                case 33: m_spectrum.KC(isDown); break;
                case 22: m_spectrum.KD(isDown); break;
                case 12: m_spectrum.KE(isDown); break;
                case 23: m_spectrum.KF(isDown); break;
                case 24: m_spectrum.KG(isDown); break;
                case 25: m_spectrum.KH(isDown); break;
                case 17: m_spectrum.KI(isDown); break;
                case 26: m_spectrum.KJ(isDown); break;
                case 27: m_spectrum.KK(isDown); break;
                case 28: m_spectrum.KL(isDown); break;
                case 37: m_spectrum.KM(isDown); break;
                case 36: m_spectrum.KN(isDown); break;
                case 18: m_spectrum.KO(isDown); break;
                case 19: m_spectrum.KP(isDown); break;
                case 10: m_spectrum.KQ(isDown); break;
                case 13: m_spectrum.KR(isDown); break;
                case 21: m_spectrum.KS(isDown); break;
                case 14: m_spectrum.KT(isDown); break;
                case 16: m_spectrum.KU(isDown); break;
                case 34: m_spectrum.KV(isDown); break;
                case 11: m_spectrum.KW(isDown); break;
                case 32: m_spectrum.KX(isDown); break;
                case 15: m_spectrum.KY(isDown); break;
                case 31: m_spectrum.KZ(isDown); break;

                // A press flips the latch and sends the new state, and a release is ignored so the
                // key stays held after MouseUp. First click: KCAPS(true); second click:
                // KCAPS(false).
                case 30:                                    // CAPS SHIFT
                    if (isDown)
                    {
                        isDown = is_CapsShift_Down = !is_CapsShift_Down;
                        m_spectrum.KCAPS(isDown);
                    }
                    break;

                case 38:                                    // SYMBOL SHIFT
                    if (isDown)
                    {
                        isDown = is_SymbolShift_Down = !is_SymbolShift_Down;
                        m_spectrum.KSYMB(isDown);
                    }
                    break;

                // Space and Enter are plain keys: pressed on MouseDown, released on MouseUp.
                case 39: m_spectrum.KSPC(isDown); break;
                case 29: m_spectrum.KENT(isDown); break;

            }
        }
        #endregion //MousePressKey()

        /// <summary>
        /// Fade-in adds 0.15 per tick. From 0 it is about 0.9 after six ticks and 1.05 after seven,
        /// which Form.Opacity clamps to 1. Fade-out subtracts 0.2, so it reaches 0 from 1 in about
        /// five ticks.
        /// </summary>
        private void timerFade_Tick(object sender, EventArgs e)
        {
            if (fadeIn)
            {
                this.Opacity += 0.15f;
                if (this.Opacity >= 1d)
                {
                    // Shown and focused only once fully opaque; the timer stops and the direction
                    // resets.
                    this.Show();
                    timerFade.Enabled = false;
                    fadeIn = false;
                    this.Focus();
                }
                return;
            }
            else
            {
                this.Opacity -= 0.2f;
                if (this.Opacity <= 0d)
                {
                    timerFade.Enabled = false;
                    // Hidden once fully transparent, so the form no longer takes clicks.
                    this.Hide();
                }
            }
        }

        /// <summary>
        /// Sets the starting opacity for the chosen direction, so each fade runs its full range
        /// even if the previous one was cut short, then starts the timer.
        /// </summary>
        public void startFade(bool _fadeIn)
        {
            this.fadeIn = _fadeIn;
            if (fadeIn)
            {
                this.Opacity = 0d;
                timerFade.Enabled = true;
            }
            else
            {
                this.Opacity = 1d;
                timerFade.Enabled = true;
            }
        }

        /// <summary>
        /// Forwards the release, then drops both shift latches in the emulated machine, so any
        /// physical key release also clears shifts latched with the mouse. The panels update on the
        /// next paint.
        /// </summary>
        private void frmKeyboard_KeyUp(object sender, KeyEventArgs e)
        {
            _frmTV.PressKey(sender, e, false);
            is_CapsShift_Down = false;
            m_spectrum.KCAPS(is_CapsShift_Down);
            is_SymbolShift_Down = false;
            m_spectrum.KSYMB(is_SymbolShift_Down);
        }

        /// <summary>
        /// KeyPreview is on, so the form gets key events before its child controls and forwards
        /// every press.
        /// </summary>
        private void frmKeyboard_KeyDown(object sender, KeyEventArgs e)
        {
            _frmTV.PressKey(sender, e, true);
        }
    }
}
