/*
 * Builds tapes in memory as TAP, TZX and WAV files and loads them through the emulator, either by
 * typing LOAD into the booted ROM or by calling the tape deck directly. Block and Blocks build the
 * ROM's block bytes, Tap and Tzx wrap them in a file, and ProgramInMemory and FramesToLoad read
 * back where the ROM put the program. The tests cover the ear-bit path with and without the
 * accelerator, live sound input, the flag and checksum rules of LoadTAP, and the blocks where a
 * TZX stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace cSharpSpectrum.Tests
{
    public class TapeTests
    {
        // 10 PRINT 42
        static readonly byte[] program = { 0x00, 0x0a, 0x0a, 0x00, 0xf5, 0x34, 0x32, 0x0e, 0x00, 0x00, 0x2a, 0x00, 0x00, 0x0d };

        /// <summary>A block as the ROM saves it: flag, data, XOR checksum.</summary>
        static byte[] Block(int flag, byte[] data)
        {
            byte[] b = new byte[data.Length + 2];
            b[0] = (byte)flag;
            data.CopyTo(b, 1);
            // XORs the flag with every data byte, so a correct block XORs to zero as a whole.
            b[b.Length - 1] = (byte)b.Take(b.Length - 1).Aggregate(0, (x, y) => x ^ y);
            return b;
        }

        /// <summary>The header block and the data block of the program.</summary>
        static byte[][] Blocks(string name = "test      ")
        {
            byte[] header = new byte[17];
            // The name is expected to be ten characters and fills bytes 1 to 10; a longer name
            // would overrun the header.
            name.Select(c => (byte)c).ToArray().CopyTo(header, 1);
            header[11] = (byte)program.Length;
            header[14] = 0x80;                  // no auto-start line
            header[15] = (byte)program.Length;  // variables after the program
            // The header block is 19 bytes and the data block 16, each counting its flag and
            // checksum.
            return new[] { Block(0x00, header), Block(0xff, program) };
        }

        static string Tap(params byte[][] blocks)
        {
            string file = Machine.TempFile(".tap");
            // Each block is preceded by its length as two bytes, low byte first; a 19-byte header
            // gives 0x13, 0x00.
            File.WriteAllBytes(file, blocks.SelectMany(b => new[] { (byte)b.Length, (byte)(b.Length >> 8) }.Concat(b)).ToArray());
            return file;
        }

        static int[] ProgramInMemory(frmTV tv)
        {
            int[] mem = tv.spectrum.mem;
            // Reads the 16-bit address stored at 23635 and 23636, low byte first, where the ROM
            // keeps the program's start.
            int prog = mem[23635] | mem[23636] << 8;
            return mem.Skip(prog).Take(program.Length).ToArray();
        }

        [Fact]
        public void ATapLoadsWithLoadAndRuns()
        {
            frmTV tv = Machine.Booted();
            tv.OpenTape(Tap(Blocks()));

            Machine.TypeLine(tv, "LOAD \"\"");
            Machine.Frames(tv, 50);
            Assert.Equal(program.Select(b => (int)b), ProgramInMemory(tv));

            Machine.TypeLine(tv, "RUN");
            Assert.Contains("42", Machine.Screen(tv));

            // a named program that is not the first on the tape: the search passes the other one
            tv = Machine.Booted();
            // The tape holds two header and data pairs, with the unwanted name first.
            tv.OpenTape(Tap(Blocks("other     ").Concat(Blocks()).ToArray()));
            Machine.TypeLine(tv, "LOAD \"TEST\"");
            Machine.Frames(tv, 50);
            Assert.Equal(program.Select(b => (int)b), ProgramInMemory(tv));
        }

        /// <summary>TZX standard-speed blocks with a second's pause after each.</summary>
        static string Tzx(byte[][] blocks, params byte[] more)
        {
            // Signature and version bytes, followed by blocks of ID 0x10 each with a pause word of
            // 0x03e8 and the block length, low byte first.
            var file = new List<byte>(System.Text.Encoding.ASCII.GetBytes("ZXTape!\x1a\x01\x14"));
            foreach (byte[] b in blocks)
            {
                file.AddRange(new byte[] { 0x10, 0xe8, 0x03, (byte)b.Length, (byte)(b.Length >> 8) });
                file.AddRange(b);
            }
            file.AddRange(more);
            string name = Machine.TempFile(".tzx");
            File.WriteAllBytes(name, file.ToArray());
            return name;
        }

        /// <summary>Types LOAD "" and counts the frames until the program stands in memory.</summary>
        static int FramesToLoad(frmTV tv)
        {
            Machine.TypeLine(tv, "LOAD \"\"");
            int frames = 0;
            // Polls in steps of 10 frames and gives up at 2000, so a failed load returns 2000 and
            // callers treat anything below that as loaded.
            while (!ProgramInMemory(tv).SequenceEqual(program.Select(b => (int)b)) && frames < 2000)
            {
                Machine.Frames(tv, 10);
                frames += 10;
            }
            return frames;
        }

        [Fact]
        public void ATzxLoadsThroughTheEarBitAndFasterWithTheAccelerator()
        {
            frmTV tv = Machine.Booted();
            tv.SetAccelerator(false);
            tv.OpenTape(Tzx(Blocks()));
            int plain = FramesToLoad(tv);

            frmTV fast = Machine.Booted();
            fast.SetAccelerator(true);
            fast.OpenTape(Tzx(Blocks()));
            int accelerated = FramesToLoad(fast);

            Assert.True(plain < 2000, "the TZX did not load");
            // The accelerated load must take strictly fewer frames, counted in tens, than the
            // plain one.
            Assert.True(accelerated < plain, accelerated + " frames accelerated, " + plain + " without");
        }

        [Fact]
        public void AWavLoadsThroughTheEarBit()
        {
            // the same pulses at 44100 Hz, 8 bits, with a second of silence before each block
            var samples = new List<byte>();
            double t = 0;
            bool high = false;
            // Time is counted at 3,500,000 ticks a second, so one sample spans about 79.4 ticks;
            // this appends samples at the current level until the sample clock reaches until. A
            // pulse of 2168 ticks, for example, becomes about 27 samples.
            Action<double> level = until => { for (; samples.Count * 3500000.0 / 44100 < until; ) samples.Add(high ? (byte)0xc0 : (byte)0x40); };
            foreach (byte[] b in Blocks())
            {
                high = false;
                // Each block starts low after a second of silence.
                level(t += 3500000);
                // A run of equal pulses, longer when the flag is below 128, then two short pulses,
                // then two equal pulses per bit from the top bit down, with a 1 bit twice as long
                // as a 0 bit.
                var pulses = Enumerable.Repeat(2168, b[0] < 128 ? 8063 : 3223).Concat(new[] { 667, 735 })
                    .Concat(b.SelectMany(x => Enumerable.Range(0, 8).SelectMany(i => Enumerable.Repeat((x & (0x80 >> i)) != 0 ? 1710 : 855, 2))));
                foreach (int p in pulses)
                {
                    level(t += p);
                    // Every pulse ends with an edge, because the level flips.
                    high = !high;
                }
                level(t += 3500);
            }
            high = false;
            level(t += 3500000);
            var wav = new List<byte>(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size covers the 36 header bytes after it plus the sample data.
            wav.AddRange(BitConverter.GetBytes(36 + samples.Count));
            wav.AddRange(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            wav.AddRange(new byte[] { 16, 0, 0, 0, 1, 0, 1, 0, 0x44, 0xac, 0, 0, 0x44, 0xac, 0, 0, 1, 0, 8, 0 });
            wav.AddRange(System.Text.Encoding.ASCII.GetBytes("data"));
            wav.AddRange(BitConverter.GetBytes(samples.Count));
            wav.AddRange(samples);
            string file = Machine.TempFile(".wav");
            File.WriteAllBytes(file, wav.ToArray());

            frmTV tv = Machine.Booted();
            tv.SetAccelerator(false);
            tv.OpenTape(file);
            Assert.True(FramesToLoad(tv) < 2000, "the WAV did not load");
            tv.SetAccelerator(true);
        }

        [Fact]
        public void SoundInputDrivesTheEarBitUntilItIsStopped()
        {
            // a third of a second above the middle, a third below it, a third above again
            byte[] high = Enumerable.Repeat((byte)0xb0, 14700).ToArray(), low = Enumerable.Repeat((byte)0x50, 14700).ToArray();
            string file = Machine.TempFile(".raw");
            File.WriteAllBytes(file, high.Concat(low).Concat(high).ToArray());
            Environment.SetEnvironmentVariable("WAVEIN", file);
            frmTV tv = Machine.Booted();
            try
            {
                tv.SetSoundIn(true);
                // the recorder hands its first buffer on when it has filled, a second later
                for (int i = 0; i < 100 && (tv.spectrum.In(0xfe) & 0x40) == 0; i++)
                {
                    System.Threading.Thread.Sleep(50);
                    Machine.Frames(tv, 1);
                }
                tv.spectrum.K5(true);
                // In the mask 0x5f, 0x4f means the ear bit is 1, bit 0x10 is 0 while K5 is on, and
                // the other four key bits are 1.
                Assert.Equal(0x4f, tv.spectrum.In(0xf7fe) & 0x5f);     // the ear high and only the key held down
                tv.spectrum.K5(false);
                // Twenty frames later the low third is playing, so the ear bit reads 0.
                Machine.Frames(tv, 20);
                Assert.Equal(0, tv.spectrum.In(0xfe) & 0x40);

                tv.SetSoundIn(false);
                Machine.Frames(tv, 20);
                // The last third is high again, yet once input is stopped the ear bit stays 0.
                Assert.Equal(0, tv.spectrum.In(0xfe) & 0x40);
            }
            finally
            {
                tv.SetSoundIn(false);
                // Clears WAVEIN so later machines do not pick up the file.
                Environment.SetEnvironmentVariable("WAVEIN", null);
            }
        }

        [Fact]
        public void TapBlocksFailOnABadChecksumAndSkipOnAnotherFlag()
        {
            byte[][] blocks = Blocks();
            frmTV tv = Machine.Start();
            tv.OpenTape(Tap(blocks));
            // The first block on the tape is the header with flag 0, so a request for flag 0xff
            // fails and that block is used up; the next call reads the data block.
            Assert.False(tv.spectrum.LoadTAP(0xff, 0x9000, program.Length));    // the header is skipped
            Assert.True(tv.spectrum.LoadTAP(0xff, 0x9000, program.Length));
            // The program's fifth byte, 0xf5, lands at 0x9000 + 4.
            Assert.Equal(0xf5, tv.spectrum.mem[0x9004]);

            tv.OpenTape(Tap(blocks));
            // A failed request still consumes the header, so the next call meets the data block.
            Assert.False(tv.spectrum.LoadTAP(0x00, 0x9000, 40));    // the header is shorter than asked
            Assert.True(tv.spectrum.LoadTAP(0xff, 0x9000, program.Length));

            // Flips one bit in the data byte that holds 0xf5, so the stored checksum no longer
            // matches; the header is untouched and still loads.
            blocks[1][5] ^= 1;
            tv.OpenTape(Tap(blocks));
            Assert.True(tv.spectrum.LoadTAP(0x00, 0x9000, 17));
            Assert.False(tv.spectrum.LoadTAP(0xff, 0x9000, program.Length));
        }

        [Fact]
        public void APauseZeroOrAnUnknownBlockStopsTheTzx()
        {
            // a tone of four pulses, a pause of 0, a tone, then an unknown block 0x99 and a tone
            byte[] tone = { 0x12, 0xe8, 0x03, 0x04, 0x00 };
            frmTV tv = Machine.Start();
            TapeDeck deck = tv.spectrum.tapedeck;
            tv.OpenTape(Tzx(new byte[0][], tone.Concat(new byte[] { 0x20, 0, 0 }).Concat(tone).Concat(new byte[] { 0x99 }).Concat(tone).ToArray()));

            deck.StartTZXTape();
            deck.UpdateTZXState(100000);
            Assert.False(deck.gbTZXPlaying);
            // Playback stops at the pause of 0 and leaves the index on that block.
            Assert.Equal(1, deck.TZXCurBlock);

            deck.StartTZXTape();
            // A restart resumes after the pause, and 3500 ticks fall within the second tone's four
            // pulses.
            deck.UpdateTZXState(3500);
            Assert.Equal(0x40, deck.glEarBit);
            Assert.Equal(2, deck.TZXCurBlock);
            deck.UpdateTZXState(100000);
            Assert.False(deck.gbTZXPlaying);
            Assert.Equal(3, deck.TZXCurBlock);
            Assert.Equal(0, deck.glEarBit);
        }
    }
}
