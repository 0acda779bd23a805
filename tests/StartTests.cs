/*
 * Boots the emulator and checks the TV window from end to end: the ROM's start-up message, the
 * border and ink colours, a flashing attribute, a typed BASIC line and the arrow keys as seen on
 * the keyboard port. Each test builds its own machine through Machine, so no state passes between
 * tests.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace cSharpSpectrum.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheRomBootsAndTheTvDrawsItsScreen()
        {
            frmTV tv = Machine.Booted();

            Assert.Contains("1981", Machine.ScreenText(tv, 23));
            // the border (white after the ROM's start) and the copyright sign's ink (black)
            Assert.Equal(Color.FromArgb(0xd7, 0xd7, 0xd7).ToArgb(), tv.screen.GetPixel(0, 0).ToArgb());
            // the first ink pixel of the message's top lines is drawn black
            int[] mem = tv.spectrum.mem;
            int y = 23 * 8 + 1, addr = 0x4000 | (y & 0xc0) << 5 | (y & 7) << 8 | (y & 0x38) << 2;
            int x = 0;
            while ((mem[addr + x / 8] & (0x80 >> (x % 8))) == 0) x++;
            // The bitmap sits 32 pixels right of and 24 below the image's corner. The pixel just
            // left of the first ink must still show the white paper.
            Assert.Equal(Color.Black.ToArgb(), tv.screen.GetPixel(32 + x, 24 + y).ToArgb());
            Assert.Equal(Color.FromArgb(0xd7, 0xd7, 0xd7).ToArgb(), tv.screen.GetPixel(32 + x - 1, 24 + y).ToArgb());

            // a flashing cell swaps its ink and paper every 16 frames
            mem[0x4000] = 0xff;
            // Sets the flash bit with ink 7 over paper 0. Because all eight pixels of the byte are
            // set, the cell shows only ink, so one of the two phases must be black.
            mem[0x5800] = 0x80 | 0x07;
            tv.RunFrame();
            Color before = tv.screen.GetPixel(32, 24);
            Machine.Frames(tv, 16);
            Assert.NotEqual(before, tv.screen.GetPixel(32, 24));
            Assert.Contains(Color.Black.ToArgb(), new[] { before.ToArgb(), tv.screen.GetPixel(32, 24).ToArgb() });
        }

        [Fact]
        public void TypedBasicRuns()
        {
            frmTV tv = Machine.Booted();

            Machine.TypeLine(tv, "PRINT 2+2");

            Assert.Equal("4", Machine.ScreenText(tv, 0).Trim());
        }

        [Fact]
        public void ArrowKeysAreTheCursorJoystick()
        {
            frmTV tv = Machine.Start();

            tv.PressKey(tv, new KeyEventArgs(Keys.Up), true);
            // A key bit reads 0 while the key is held and 1 once it is released.
            Assert.Equal(0, tv.spectrum.In(0xeffe) & 0x08);
            tv.PressKey(tv, new KeyEventArgs(Keys.Up), false);
            Assert.Equal(0x08, tv.spectrum.In(0xeffe) & 0x08);
            tv.PressKey(tv, new KeyEventArgs(Keys.Tab), true);
            Assert.Equal(0, tv.spectrum.In(0xeffe) & 0x01);
        }
    }
}
