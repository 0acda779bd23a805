using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace cSharpSpectrum.Tests
{
    public class KeyboardTests
    {
        /// <summary>The pointer moves onto a point of the on-screen keyboard, presses and releases there.</summary>
        static void Raise(Form form, string name, MouseButtons button, int x, int y)
        {
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        static void Press(Form form, int x, int y)
        {
            Raise(form, "OnMouseMove", MouseButtons.None, x, y);
            Raise(form, "OnMouseDown", MouseButtons.Left, x, y);
        }

        [Fact]
        public void AClickPressesAndReleasesAKeyAndCapsShiftLatches()
        {
            frmTV tv = Machine.Start();
            Spectrum zx = tv.spectrum;
            frmKeyboard kb = zx.keyboard;

            // a press on the background starts a window drag through user32, and presses nothing
            Press(kb, 10, 200);
            Raise(kb, "OnMouseUp", MouseButtons.Left, 10, 200);
            Assert.Equal(0xff, zx.In(0x00fe) | 0xe0);

            Press(kb, 83, 196);     // Q
            Assert.Equal(0, zx.In(0xfbfe) & 0x01);
            Raise(kb, "OnMouseUp", MouseButtons.Left, 83, 196);
            Assert.Equal(1, zx.In(0xfbfe) & 0x01);
            // a second click where the pointer stands, with no move between
            Raise(kb, "OnMouseDown", MouseButtons.Left, 83, 196);
            Assert.Equal(0, zx.In(0xfbfe) & 0x01);
            Raise(kb, "OnMouseUp", MouseButtons.Left, 83, 196);
            Assert.Equal(1, zx.In(0xfbfe) & 0x01);

            Press(kb, 66, 324);     // CAPS SHIFT
            Raise(kb, "OnMouseUp", MouseButtons.Left, 66, 324);
            Assert.Equal(0, zx.In(0xfefe) & 0x01);

            Press(kb, 83, 196);
            Assert.Equal(0, zx.In(0xfbfe) & 0x01);
            Assert.Equal(0, zx.In(0xfefe) & 0x01);
            Raise(kb, "OnMouseUp", MouseButtons.Left, 83, 196);
            Assert.Equal(1, zx.In(0xfbfe) & 0x01);
            Assert.Equal(1, zx.In(0xfefe) & 0x01);
        }

        /// <summary>A key message as the message loop hands it on: first to be pre-processed, then to the window.</summary>
        static void Post(Form form, int msg, int wParam)
        {
            Message m = Message.Create(form.Handle, msg, (IntPtr)wParam, IntPtr.Zero);
            if (form.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
            {
                form.WindowTarget.OnMessage(ref m);
            }
        }

        [Fact]
        public void ALetterTypedInTheTvGoesToTheMachineAndOpensNoMenu()
        {
            frmTV tv = Machine.Start();
            Spectrum zx = tv.spectrum;
            tv.Show();

            Post(tv, 0x100, (int)Keys.O);   // WM_KEYDOWN
            Assert.Equal(0, zx.In(0xdffe) & 0x02);
            Post(tv, 0x102, 'o');           // WM_CHAR
            Post(tv, 0x101, (int)Keys.O);   // WM_KEYUP
            Assert.Equal(0x02, zx.In(0xdffe) & 0x02);
            Assert.False(((ToolStripMenuItem)tv.MainMenuStrip.Items[1]).DropDown.Visible);

            // Alt+F opens the File menu, which takes the key's release, so F must not go down
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tv, new object[] { new KeyEventArgs(Keys.F | Keys.Alt) });
            Assert.Equal(0x08, zx.In(0xfdfe) & 0x08);
            tv.Close();
        }
    }
}
