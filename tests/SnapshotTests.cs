/*
 * Round-trips an .sna save and builds .z80 files of versions 1, 2 and 3 by hand to check the
 * loader against known registers and RAM. It also checks that a truncated page raises an error
 * that mentions truncation and leaves the file closed, and that a ROM file replaces the embedded
 * one and runs after reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace cSharpSpectrum.Tests
{
    public class SnapshotTests
    {
        [Fact]
        public void AnSnaSnapshotSavesAndLoadsBack()
        {
            frmTV tv = Machine.Booted();
            Spectrum zx = tv.spectrum;
            zx.IX(0x1234);
            zx.exx();
            zx.HL(0x5678);
            zx.exx();
            zx.Out(0xfe, 0x03, 0);
            string file = Machine.TempFile(".sna");
            zx.SaveSNABinaryFile(file);
            int[] regs = { zx.PC(), zx.SP(), zx.AF(), zx.BC(), zx.DE(), zx.HL(), zx.IX(), zx.IY(), zx.I(), zx.IM(), zx.z80_newBorder, zx.IFF1() ? 1 : 0 };
            // Taken after the save, so it matches the RAM the file holds.
            int[] ram = zx.mem.Skip(0x4000).ToArray();

            zx.Reset();
            // Flipping one RAM byte after the reset makes the RAM comparison fail unless the load
            // really writes memory back.
            zx.mem[0x8000] ^= 0xff;
            tv.OpenSnapshot(file);

            Assert.Equal(regs, new[] { zx.PC(), zx.SP(), zx.AF(), zx.BC(), zx.DE(), zx.HL(), zx.IX(), zx.IY(), zx.I(), zx.IM(), zx.z80_newBorder, zx.IFF1() ? 1 : 0 });
            zx.exx();
            Assert.Equal(0x5678, zx.HL());
            Assert.Equal(ram, zx.mem.Skip(0x4000).ToArray());
            // and it runs on
            Machine.TypeLine(tv, "PRINT 2+2");
            Assert.Contains("4", Machine.Screen(tv));

            // a save whose folder is not there fails, and the machine runs on
            Assert.ThrowsAny<IOException>(() => zx.SaveSNABinaryFile(Path.Combine(Machine.TempFile(""), "x.sna")));
            Machine.TypeLine(tv, "PRINT 3+3");
            Assert.Contains("6", Machine.Screen(tv));
        }

        /// <summary>48K of RAM with a lone ED, a run of EDs, runs of zeros and a counting pattern.</summary>
        static int[] Image()
        {
            int[] mem = new int[0x10000];
            mem[0x8000] = 0xed;
            mem[0x8001] = 0x01;
            for (int i = 0; i < 4; i++) mem[0x9000 + i] = 0xed;
            for (int i = 0; i < 300; i++) mem[0xc000 + i] = i & 0xff;
            mem[0x4000] = 0xaa;
            mem[0xffff] = 0x55;
            return mem;
        }

        /// <summary>The .z80 encoding: ED ED n b for runs of five or more, or of two or more EDs.</summary>
        static List<byte> Compress(int[] mem, int from, int count)
        {
            var o = new List<byte>();
            for (int i = from; i < from + count; )
            {
                int b = mem[i], run = 1;
                while (i + run < from + count && mem[i + run] == b && run < 255) run++;
                if (run >= 5 || (b == 0xed && run >= 2))
                {
                    o.AddRange(new[] { (byte)0xed, (byte)0xed, (byte)run, (byte)b });
                    i += run;
                    continue;
                }
                o.Add((byte)b);
                if (b == 0xed && ++i < from + count)
                {
                    // Written as it is, even if a run starts there. For example ED 00 00 00 00 00
                    // becomes ED 00 then four literal zeros; coding the zeros as a run would put
                    // three EDs in a row, and the first two would be read as a run marker.
                    o.Add((byte)mem[i]);    // the byte after a lone ED is never part of a run
                }
                i++;
            }
            return o;
        }

        /// <summary>The 30-byte header: PC 8000 (0 for version 2 and 3), SP F000, border 2.</summary>
        static List<byte> Header(int pc, bool compressed)
        {
            // In the usual .z80 order: A, F, BC, HL, PC, SP, I, R, flags, DE, BC', DE', HL', A',
            // F', IY, IX, IFF1, IFF2 and IM. Byte 12 holds the border in bits 1-3 and the
            // compression flag 0x20.
            var h = new List<byte> { 0x11, 0x22, 0x44, 0x33, 0x66, 0x55, (byte)pc, (byte)(pc >> 8), 0x00, 0xf0, 0x3f, 0x05,
                (byte)(2 << 1 | (compressed ? 0x20 : 0)), 0x88, 0x77, 0, 0, 0, 0, 0x34, 0x12, 0, 0, 0, 0, 0xcd, 0xab, 1, 1, 1 };
            return h;
        }

        /// <summary>A version 2 (extension of 23 bytes) or 3 (54) file: PC 8000, hardware 0, pages 8, 4 and 5.</summary>
        static List<byte> Paged(int[] mem, int extension)
        {
            var f = Header(0, false);
            // The extension length counts the bytes after its own two-byte word: two for PC, one
            // for the hardware mode, and extension - 3 zero bytes to fill the rest.
            f.AddRange(new byte[] { (byte)extension, 0, 0x00, 0x80, 0 });
            f.AddRange(new byte[extension - 3]);
            foreach (var page in new[] { new { n = 8, at = 0x4000 }, new { n = 4, at = 0x8000 }, new { n = 5, at = 0xc000 } })
            {
                var data = Compress(mem, page.at, 0x4000);
                // Each page block starts with a two-byte compressed length and a page number. In
                // 48K mode pages 8, 4 and 5 hold 0x4000, 0x8000 and 0xC000.
                f.AddRange(new[] { (byte)data.Count, (byte)(data.Count >> 8), (byte)page.n });
                f.AddRange(data);
            }
            return f;
        }

        static string Write(IEnumerable<byte> file)
        {
            string name = Machine.TempFile(".z80");
            File.WriteAllBytes(name, file.ToArray());
            return name;
        }

        static Spectrum Load(IEnumerable<byte> file)
        {
            frmTV tv = Machine.Start();
            tv.OpenSnapshot(Write(file));
            return tv.spectrum;
        }

        static void AssertLoaded(Spectrum zx, int[] mem)
        {
            Assert.Equal(0x8000, zx.PC());
            Assert.Equal(0xf000, zx.SP());
            Assert.Equal(0x3344, zx.BC());
            Assert.Equal(0x7788, zx.DE());
            Assert.Equal(0xabcd, zx.IX());
            Assert.Equal(0x3f, zx.I());
            Assert.Equal(1, zx.IM());
            Assert.Equal(2, zx.z80_newBorder);
            zx.exx();
            Assert.Equal(0x1234, zx.HL());
            Assert.Equal(mem.Skip(0x4000), zx.mem.Skip(0x4000));
        }

        [Fact]
        public void Z80SnapshotsOfEachVersionLoad()
        {
            int[] mem = Image();

            var v1 = Header(0x8000, true);
            v1.AddRange(Compress(mem, 0x4000, 0xc000));
            // The version 1 end marker after the compressed 48K.
            v1.AddRange(new byte[] { 0x00, 0xed, 0xed, 0x00 });
            AssertLoaded(Load(v1), mem);

            AssertLoaded(Load(Paged(mem, 23)), mem);
            AssertLoaded(Load(Paged(mem, 54)), mem);
        }

        [Fact]
        public void ATruncatedZ80PageFails()
        {
            var file = Paged(Image(), 23);
            // Cuts the last three bytes of the final page, so its data is shorter than its stated
            // length.
            string name = Write(file.Take(file.Count - 3));
            Exception e = Assert.Throws<Exception>(() => Machine.Start().OpenSnapshot(name));
            Assert.Contains("truncated", e.Message);
            // Opening the file with FileShare.None throws if the loader still holds it open.
            using (new FileStream(name, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }  // the file was closed
        }

        [Fact]
        public void ARomFileLoadsInPlaceOfTheEmbeddedOne()
        {
            byte[] rom = new byte[0x4000];
            new byte[] { 0x3e, 0x02, 0xd3, 0xfe, 0x76 }.CopyTo(rom, 0);    // LD A,2; OUT (FE),A; HALT
            string file = Machine.TempFile(".rom");
            File.WriteAllBytes(file, rom);
            frmTV tv = Machine.Booted();

            tv.LoadROM(file);
            tv.RunFrame();

            Assert.Equal(rom.Select(b => (int)b), tv.spectrum.mem.Take(0x4000));
            Assert.Equal(2, tv.spectrum.z80_newBorder);
            // LD A,2 and OUT take bytes 0-3, so the HALT sits at address 4, and the test expects
            // PC to stay there after the frame.
            Assert.Equal(4, tv.spectrum.PC());
        }
    }
}
