/*
 * Checks the beeper through a raw sample file named by the WAVEOUT environment variable. It types
 * BEEP 1,0, counts the level changes in the new samples and checks that one second of tone lasts
 * about 524 half periods near 262 Hz. It then checks that nothing is written while sound is off.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace cSharpSpectrum.Tests
{
    public class BeeperTests
    {
        [Fact]
        public void BeepSoundsNearMiddleCAndSoundOffPlaysNothing()
        {
            string file = Machine.TempFile(".raw");
            Environment.SetEnvironmentVariable("WAVEOUT", file);
            frmTV tv;
            try
            {
                tv = Machine.Booted();
            }
            finally
            {
                // Cleared in finally, so the variable never leaks into other tests, even if
                // booting throws.
                Environment.SetEnvironmentVariable("WAVEOUT", null);
            }
            long before = new FileInfo(file).Length;
            Assert.Equal(150 * 882, before);

            Machine.TypeLine(tv, "BEEP 1,0");
            Machine.Frames(tv, 40);

            // half periods of 44100 / 262 / 2 = 84 samples between the two levels
            byte[] samples = File.ReadAllBytes(file).Skip((int)before).ToArray();
            var halves = Enumerable.Range(1, samples.Length - 1).Where(i => samples[i] != samples[i - 1])
                .Select((at, n) => at).ToArray();
            // Only spans near the expected 84 samples are kept, which drops the silence before and
            // after the note. One second at 262 Hz gives 524 half periods, inside the 480-560
            // range allowed.
            var lengths = halves.Zip(halves.Skip(1), (a, b) => b - a).Where(n => n > 60 && n < 110).ToArray();
            Assert.InRange(lengths.Length, 480, 560);
            // A mean of 84 samples gives 44100 / 168 = 262.5 Hz.
            Assert.InRange(44100 / (2 * lengths.Average()), 255, 270);
            Assert.Contains((byte)tv.spectrum.bBeepOn, samples);
            Assert.Contains((byte)tv.spectrum.bBeepOff, samples);

            tv.SetSound(false);
            long off = new FileInfo(file).Length;
            Machine.Frames(tv, 5);
            // SetSound saves the setting, so sound is turned back on so later runs do not start
            // muted.
            tv.SetSound(true);
            Assert.Equal(off, new FileInfo(file).Length);
        }
    }
}
