/*
 * Hosts the emulated machine in a window. A Windows Forms timer, started once the form has loaded,
 * calls RunFrame on each tick. RunFrame runs the machine for a frame, rebuilds a 320x240 pixel
 * buffer from video memory and the border colour, copies it into a bitmap and asks for a repaint
 * that scales the bitmap to the client area. Key events become calls on the machine's key methods,
 * and menu items pass chosen paths through one dialog helper to the tape, snapshot and ROM
 * loaders. Closing stops the timer before the machine is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace cSharpSpectrum
{
    /// <summary>
    /// The main window: runs the Spectrum frame after frame, draws its screen inside the border,
    /// passes the PC keyboard on and offers tapes, snapshots, ROMs, sound and the on-screen
    /// keyboard from its menu.
    /// </summary>
    public class frmTV : Form
    {
        const int nBorderWide = 32;
        const int nBorderHigh = 24;
        /// <summary>
        /// The bitmap is 256 + 2 * 32 = 320 pixels wide and 192 + 2 * 24 = 240 high, with the
        /// display area centred.
        /// </summary>
        const int nWidth = 256 + 2 * nBorderWide;
        const int nHeight = 192 + 2 * nBorderHigh;

        // the Spectrum's colours: bit 0 blue, bit 1 red, bit 2 green; 0xD7 normal, 0xFF bright
        static readonly int[] palette = new int[16];

        public Spectrum spectrum;
        /// <summary>
        /// Reused every frame; DrawScreen overwrites all of it, and OnPaint scales it to the
        /// window.
        /// </summary>
        public Bitmap screen = new Bitmap(nWidth, nHeight, PixelFormat.Format32bppRgb);
        /// <summary>
        /// One colour per bitmap pixel, row by row, 320 * 240 = 76800 entries. Its format matches
        /// Format32bppRgb, so it can be copied into the bitmap as it stands.
        /// </summary>
        private int[] m_Pixels = new int[nWidth * nHeight];
        /// <summary>
        /// Counts frames so the flash phase can flip on every 16th one.
        /// </summary>
        private int m_Frames;
        private Timer timerFrame = new Timer();
        private MenuStrip menu = new MenuStrip();
        private ToolStripMenuItem mnuSound, mnuAccelerator, mnuSoundIn;

        static frmTV()
        {
            // Indices 0-7 are the normal colours and 8-15 the bright ones, so DrawScreen picks a
            // colour as (attr & 7) | 8 for bright. For example, i = 10 is bright red, 0xFFFF0000,
            // and i = 4 is normal green, 0xFF00D700.
            for (int i = 0; i < 16; i++)
            {
                int level = i < 8 ? 0xd7 : 0xff;
                palette[i] = unchecked((int)0xff000000) | ((i & 2) != 0 ? level << 16 : 0)
                    | ((i & 4) != 0 ? level << 8 : 0) | ((i & 1) != 0 ? level : 0);
            }
        }

        public frmTV()
        {
            Text = "ZX Spectrum 48K";
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = Color.Black;

            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("Open &tape...", null, (s, e) => WithFileDialog(new OpenFileDialog(), "Tapes|*.tap;*.tzx;*.wav", OpenTape));
            file.DropDownItems.Add("&Close tape", null, (s, e) => CloseTape());
            file.DropDownItems.Add("&Open snapshot...", null, (s, e) => WithFileDialog(new OpenFileDialog(), "Snapshots|*.sna;*.z80", OpenSnapshot));
            file.DropDownItems.Add("&Save snapshot...", null, (s, e) => WithFileDialog(new SaveFileDialog(), "Snapshots|*.sna", spectrum.SaveSNABinaryFile));
            file.DropDownItems.Add("Load &ROM...", null, (s, e) => WithFileDialog(new OpenFileDialog(), "ROM files|*.rom;*.bin|All files|*.*", LoadROM));
            file.DropDownItems.Add("R&eset", null, (s, e) => spectrum.Reset());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());

            ToolStripMenuItem options = new ToolStripMenuItem("&Options");
            mnuSound = new ToolStripMenuItem("&Sound", null, (s, e) => SetSound(!mnuSound.Checked));
            mnuAccelerator = new ToolStripMenuItem("Tape &accelerator", null, (s, e) => SetAccelerator(!mnuAccelerator.Checked));
            mnuSoundIn = new ToolStripMenuItem("Sound &input", null, (s, e) => SetSoundIn(!mnuSoundIn.Checked));
            options.DropDownItems.Add(mnuSound);
            options.DropDownItems.Add(mnuAccelerator);
            options.DropDownItems.Add(mnuSoundIn);
            options.DropDownItems.Add("On-screen &keyboard", null, (s, e) => ShowKeyboard());

            menu.Items.Add(file);
            menu.Items.Add(options);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Twice the bitmap size in each direction, plus room for the menu strip above the
            // picture.
            ClientSize = new Size(nWidth * 2, nHeight * 2 + menu.Height);

            // The machine must be initialised, given a ROM and reset before the timer can run a
            // frame.
            spectrum = new Spectrum(this);
            spectrum.init();
            spectrum.LoadEmbeddedROM("cSharpSpectrum.opense.rom");
            spectrum.Reset();

            mnuSound.Checked = Properties.Settings.Default.sound;
            mnuAccelerator.Checked = Properties.Settings.Default.ed_Enabled;

            // Alt with a letter opens a menu, which then takes the key's release: the machine skips it
            KeyDown += (s, e) => { if (!e.Alt) PressKey(s, e, true); };
            // A release is always passed on, so a key pressed before a menu opened is not left
            // held.
            KeyUp += (s, e) => PressKey(s, e, false);
            timerFrame.Interval = 1;
            timerFrame.Tick += (s, e) => RunFrame();
            // The timer starts only once the form exists, so no frame runs against a window that
            // isn't there yet.
            Load += (s, e) => timerFrame.Start();
        }

        /// <summary>Runs one frame of the machine and draws it.</summary>
        public void RunFrame()
        {
            spectrum.execute();
            // Flashing cells swap ink and paper for 16 frames, then swap back for the next 16.
            if (++m_Frames % 16 == 0)
            {
                spectrum.m_flashInvert = !spectrum.m_flashInvert;
            }
            DrawScreen();
            // Queues OnPaint, which draws the bitmap this frame has just rebuilt.
            Invalidate();
        }

        /// <summary>
        /// Draws the 256x192 pixels from 0x4000 and their attributes from 0x5800 inside the
        /// border.
        /// </summary>
        private void DrawScreen()
        {
            int[] mem = spectrum.mem;
            int border = palette[spectrum.z80_newBorder & 7];
            // The whole buffer is filled with the border colour first; the loop below then
            // overwrites only the 256x192 display area.
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                m_Pixels[i] = border;
            }
            for (int y = 0; y < 192; y++)
            {
                // Screen lines are interleaved: y bits 7-6 go to address bits 12-11, bits 2-0 to
                // bits 10-8, and bits 5-3 to bits 7-5. For y = 9 that gives 0x4000 | 0x100 | 0x20
                // = 0x4120.
                int line = 0x4000 | (y & 0xc0) << 5 | (y & 0x07) << 8 | (y & 0x38) << 2;
                // The first pixel of this display line inside the buffer, moved right and down
                // past the border.
                int at = (y + nBorderHigh) * nWidth + nBorderWide;
                for (int col = 0; col < 32; col++)
                {
                    int attr = mem[0x5800 + (y >> 3) * 32 + col];
                    // Bit 6 becomes 8, which selects the bright half of the palette for both ink
                    // and paper.
                    int bright = (attr & 0x40) >> 3;
                    int ink = palette[(attr & 7) | bright];
                    int paper = palette[(attr >> 3 & 7) | bright];
                    if ((attr & 0x80) != 0 && spectrum.m_flashInvert)
                    {
                        int t = ink; ink = paper; paper = t;
                    }
                    int bits = mem[line + col];
                    for (int b = 0; b < 8; b++)
                    {
                        // Bit 7 of the byte is the leftmost of its eight pixels.
                        m_Pixels[at++] = (bits & (0x80 >> b)) != 0 ? ink : paper;
                    }
                }
            }
            BitmapData data = screen.LockBits(new Rectangle(0, 0, nWidth, nHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            // Each row is 1280 bytes, so the buffer is copied in one piece with no gap between
            // rows.
            Marshal.Copy(m_Pixels, 0, data.Scan0, m_Pixels.Length);
            screen.UnlockBits(data);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Nearest-neighbour scaling keeps each pixel a sharp block when doubled. The
            // half-pixel offset stops the edge rows and columns from being cut short.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            int top = menu.Height;
            e.Graphics.DrawImage(screen, new Rectangle(0, top, ClientSize.Width, ClientSize.Height - top));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // the arrows and the fire key go to the machine, not to the focus
            return true;
        }

        protected override bool IsInputChar(char charCode)
        {
            // typed letters go to the machine, not to the menus' mnemonics
            return true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped first so that no tick can run a frame on a machine that is
            // being disposed.
            timerFrame.Stop();
            spectrum.soundInStop();
            spectrum.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The PC keyboard: letters, digits, Enter and Space as themselves, Shift as CAPS SHIFT,
        /// Ctrl as SYMBOL SHIFT, the arrows and Tab as the cursor joystick.
        /// </summary>
        public void PressKey(object sender, KeyEventArgs e, bool down)
        {
            switch (e.KeyCode)
            {
                case Keys.D1: spectrum.K1(down); break;
                case Keys.D2: spectrum.K2(down); break;
                case Keys.D3: spectrum.K3(down); break;
                case Keys.D4: spectrum.K4(down); break;
                case Keys.D5: spectrum.K5(down); break;
                case Keys.D6: spectrum.K6(down); break;
                case Keys.D7: spectrum.K7(down); break;
                case Keys.D8: spectrum.K8(down); break;
                case Keys.D9: spectrum.K9(down); break;
                case Keys.D0: spectrum.K0(down); break;
                case Keys.Q: spectrum.KQ(down); break;
                case Keys.W: spectrum.KW(down); break;
                case Keys.E: spectrum.KE(down); break;
                case Keys.R: spectrum.KR(down); break;
                case Keys.T: spectrum.KT(down); break;
                case Keys.Y: spectrum.KY(down); break;
                case Keys.U: spectrum.KU(down); break;
                case Keys.I: spectrum.KI(down); break;
                case Keys.O: spectrum.KO(down); break;
                case Keys.P: spectrum.KP(down); break;
                case Keys.A: spectrum.KA(down); break;
                case Keys.S: spectrum.KS(down); break;
                case Keys.D: spectrum.KD(down); break;
                case Keys.F: spectrum.KF(down); break;
                case Keys.G: spectrum.KG(down); break;
                case Keys.H: spectrum.KH(down); break;
                case Keys.J: spectrum.KJ(down); break;
                case Keys.K: spectrum.KK(down); break;
                case Keys.L: spectrum.KL(down); break;
                case Keys.Enter: spectrum.KENT(down); break;
                case Keys.ShiftKey: spectrum.KCAPS(down); break;
                case Keys.Z: spectrum.KZ(down); break;
                case Keys.X: spectrum.KX(down); break;
                case Keys.C: spectrum.KC(down); break;
                case Keys.V: spectrum.KV(down); break;
                case Keys.B: spectrum.KB(down); break;
                case Keys.N: spectrum.KN(down); break;
                case Keys.M: spectrum.KM(down); break;
                case Keys.ControlKey: spectrum.KSYMB(down); break;
                case Keys.Space: spectrum.KSPC(down); break;
                case Keys.Up: spectrum.Up(down); break;
                case Keys.Down: spectrum.Down(down); break;
                case Keys.Left: spectrum.Left(down); break;
                case Keys.Right: spectrum.Right(down); break;
                case Keys.Tab: spectrum.Fire(down); break;
                // Keys not in this table are left unhandled and keep their usual behaviour.
                default: return;
            }
            e.Handled = true;
        }

        #region menu
        /// <summary>Asks for a file and hands it to use; a failure is shown in a message box.</summary>
        private void WithFileDialog(FileDialog dialog, string filter, Action<string> use)
        {
            // The dialog is disposed whether the user cancels, the loader succeeds or it throws.
            using (dialog)
            {
                dialog.Filter = filter;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    use(dialog.FileName);
                }
                catch (Exception ex)
                {
                    // A loader's exception is reported in a box titled with the window caption,
                    // and the machine keeps running.
                    MessageBox.Show(this, ex.Message, Text);
                }
            }
        }

        /// <summary>A .tap is served by the LD-BYTES trap; a .tzx or .wav goes into the tape deck.</summary>
        public void OpenTape(string filename)
        {
            // The comparison ignores case, so .TAP matches. Every extension other than .tap and
            // .wav is read as TZX.
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            if (ext == ".tap")
            {
                // Only one tape source is kept active: the deck is emptied before a .tap is
                // loaded, and the .tap is closed before the deck gets a file.
                spectrum.tapedeck.Unload();
                spectrum.LoadTAPBinaryFile(filename);
                return;
            }
            spectrum.CloseTAPFile();
            if (ext == ".wav")
            {
                spectrum.tapedeck.LoadWaveFile(filename);
            }
            else
            {
                spectrum.tapedeck.LoadTZXFile(filename);
            }
        }

        public void CloseTape()
        {
            spectrum.CloseTAPFile();
            spectrum.tapedeck.Unload();
        }

        public void OpenSnapshot(string filename)
        {
            // Every other extension is read as an .sna snapshot.
            if (Path.GetExtension(filename).ToLowerInvariant() == ".z80")
            {
                spectrum.LoadZ80BinaryFile(filename);
            }
            else
            {
                spectrum.LoadSNABinaryFile(filename);
            }
        }

        public void LoadROM(string filename)
        {
            spectrum.LoadROMBinaryFile(filename);
            // The reset starts the new ROM from address 0; the ROM test expects PC to stand at its
            // HALT after one frame.
            spectrum.Reset();
        }

        public void SetSound(bool on)
        {
            mnuSound.Checked = on;
            spectrum.bSoundEnabled = on;
            // Saved at once, so the choice holds for the next run.
            Properties.Settings.Default.sound = on;
            Properties.Settings.Default.Save();
        }

        public void SetAccelerator(bool on)
        {
            // Only the menu tick and the saved setting change here; nothing is passed to the
            // machine.
            mnuAccelerator.Checked = on;
            Properties.Settings.Default.ed_Enabled = on;
            Properties.Settings.Default.Save();
        }

        public void SetSoundIn(bool on)
        {
            // Unlike sound and the accelerator, this choice is not saved.
            mnuSoundIn.Checked = on;
            if (on)
            {
                spectrum.soundInStart();
            }
            else
            {
                spectrum.soundInStop();
            }
        }

        public void ShowKeyboard()
        {
            // Restores the keyboard window if it was minimised, before fading it in.
            spectrum.keyboard.WindowState = FormWindowState.Normal;
            spectrum.keyboard.startFade(true);
        }
        #endregion
    }
}
