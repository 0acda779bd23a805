using System;
using System.Windows.Forms;

namespace cSharpSpectrum
{
    static class Program
    {
        /// <summary>
        /// The start: the TV window runs the machine and the program ends when it closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new frmTV());
        }
    }
}
