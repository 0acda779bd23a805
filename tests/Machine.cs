using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using cSharpSpectrum;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cSharpSpectrum.Tests
{
    /// <summary>The TV window as the program starts it, and ways to drive it.</summary>
    static class Machine
    {
        public static frmTV Start()
        {
            frmTV tv = new frmTV();
            tv.spectrum.speed_ms = 0;
            return tv;
        }

        public static frmTV Booted()
        {
            frmTV tv = Start();
            Frames(tv, 150);
            return tv;
        }

        public static void Frames(frmTV tv, int n)
        {
            for (int i = 0; i < n; i++)
            {
                tv.RunFrame();
            }
        }

        /// <summary>Presses and releases each key; "Ctrl+K" holds SYMBOL SHIFT with K.</summary>
        public static void Type(frmTV tv, params string[] keys)
        {
            foreach (string key in keys)
            {
                Keys[] chord = Array.ConvertAll(key.Split('+'), k => k == "Ctrl" ? Keys.ControlKey : (Keys)Enum.Parse(typeof(Keys), k));
                foreach (Keys k in chord)
                {
                    tv.PressKey(tv, new KeyEventArgs(k), true);
                    Frames(tv, 3);
                }
                for (int i = chord.Length - 1; i >= 0; i--)
                {
                    tv.PressKey(tv, new KeyEventArgs(chord[i]), false);
                }
                // the ROM takes the same key again only after it has been up for five frames
                Frames(tv, 6);
            }
        }

        /// <summary>Types a line of BASIC: letters, digits, spaces, + " and , then Enter.</summary>
        public static void TypeLine(frmTV tv, string line)
        {
            foreach (char c in line)
            {
                Type(tv, c == ' ' ? "Space" : c == '+' ? "Ctrl+K" : c == '"' ? "Ctrl+P" : c == ',' ? "Ctrl+N"
                    : char.IsDigit(c) ? "D" + c : c.ToString());
            }
            Type(tv, "Enter");
            Frames(tv, 30);
        }

        /// <summary>A character row of the screen, read by comparing its cells with the ROM's font.</summary>
        public static string ScreenText(frmTV tv, int row)
        {
            int[] mem = tv.spectrum.mem;
            StringBuilder text = new StringBuilder();
            for (int col = 0; col < 32; col++)
            {
                char found = '?';
                for (int c = 32; c < 128 && found == '?'; c++)
                {
                    bool same = true;
                    for (int line = 0; line < 8 && same; line++)
                    {
                        int y = row * 8 + line;
                        int addr = 0x4000 | (y & 0xc0) << 5 | (y & 7) << 8 | (y & 0x38) << 2 | col;
                        same = mem[addr] == mem[0x3d00 + (c - 32) * 8 + line];
                    }
                    if (same) found = (char)c;
                }
                text.Append(found);
            }
            return text.ToString();
        }

        public static string Screen(frmTV tv)
        {
            StringBuilder all = new StringBuilder();
            for (int row = 0; row < 24; row++)
            {
                all.AppendLine(ScreenText(tv, row));
            }
            return all.ToString();
        }

        /// <summary>
        /// Pokes machine code at 0x8000 (interrupts off, SP at 0xF000), runs one frame and returns
        /// the machine. Code that ends in HALT stays there until the frame ends.
        /// </summary>
        public static Spectrum Run(params int[] code)
        {
            return Run(zx => { }, code);
        }

        /// <summary>The same, with the machine set up further before the frame.</summary>
        public static Spectrum Run(Action<Spectrum> setUp, params int[] code)
        {
            Spectrum zx = Start().spectrum;
            for (int i = 0; i < code.Length; i++)
            {
                zx.mem[0x8000 + i] = code[i];
            }
            zx.PC(0x8000);
            zx.SP(0xf000);
            setUp(zx);
            zx.execute();
            return zx;
        }

        public static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        }
    }
}
