using System.Linq;
using Xunit;

namespace cSharpSpectrum.Tests
{
    /// <summary>Machine code poked into RAM and run through a frame on the program's own machine.</summary>
    public class Z80Tests
    {
        // flags without the undocumented bits 3 and 5
        static int Flags(Spectrum zx)
        {
            return zx.F() & 0xd7;
        }

        [Fact]
        public void EightBitArithmeticSetsHalfCarryAndOverflow()
        {
            // LD A,n; op n; HALT, with SCF first for the carry-in cases
            var cases = new[]
            {
                new { code = new[] { 0x3e, 0x7f, 0xc6, 0x01, 0x76 }, a = 0x80, f = 0x94 },       // ADD: S H V
                new { code = new[] { 0x37, 0x3e, 0xff, 0xce, 0x00, 0x76 }, a = 0x00, f = 0x51 }, // ADC: Z H C
                new { code = new[] { 0x3e, 0x80, 0xd6, 0x01, 0x76 }, a = 0x7f, f = 0x16 },       // SUB: H V N
                new { code = new[] { 0x37, 0x3e, 0x00, 0xde, 0x00, 0x76 }, a = 0xff, f = 0x93 }, // SBC: S H N C
                new { code = new[] { 0x3e, 0x05, 0xfe, 0x05, 0x76 }, a = 0x05, f = 0x42 },       // CP: Z N, A kept
            };
            foreach (var c in cases)
            {
                Spectrum zx = Machine.Run(c.code);
                Assert.Equal(c.a, zx.A());
                Assert.Equal(c.f, Flags(zx));
            }
        }

        [Fact]
        public void DaaAdjustsAfterAdditionAndSubtraction()
        {
            Spectrum zx = Machine.Run(0x3e, 0x15, 0xc6, 0x27, 0x27, 0x76);   // 15 + 27
            Assert.Equal(0x42, zx.A());
            Assert.Equal(0, zx.F() & 0x03);

            zx = Machine.Run(0x3e, 0x42, 0xd6, 0x15, 0x27, 0x76);   // 42 - 15
            Assert.Equal(0x27, zx.A());
            Assert.Equal(0x02, zx.F() & 0x03);

            zx = Machine.Run(0x3e, 0x99, 0xc6, 0x01, 0x27, 0x76);   // 99 + 1
            Assert.Equal(0x00, zx.A());
            Assert.Equal(0x41, zx.F() & 0x43);
        }

        [Fact]
        public void SixteenBitAdcAndSbcSetAllFlags()
        {
            // LD HL,7FFF; LD BC,1; AND A; ADC HL,BC
            Spectrum zx = Machine.Run(0x21, 0xff, 0x7f, 0x01, 0x01, 0x00, 0xa7, 0xed, 0x4a, 0x76);
            Assert.Equal(0x8000, zx.HL());
            Assert.Equal(0x94, Flags(zx));

            // LD HL,8000; LD DE,1; AND A; SBC HL,DE
            zx = Machine.Run(0x21, 0x00, 0x80, 0x11, 0x01, 0x00, 0xa7, 0xed, 0x52, 0x76);
            Assert.Equal(0x7fff, zx.HL());
            Assert.Equal(0x16, Flags(zx));

            // SCF; LD HL,0; LD DE,0; SBC HL,DE gives FFFF with carry; then ADC HL,DE gives 0 with Z and C
            zx = Machine.Run(0x37, 0x21, 0x00, 0x00, 0x11, 0x00, 0x00, 0xed, 0x52, 0x37, 0xed, 0x5a, 0x76);
            Assert.Equal(0x0000, zx.HL());
            Assert.Equal(0x51, Flags(zx));
        }

        [Fact]
        public void RotatesAndBitOperationsOnIndexedMemory()
        {
            Spectrum zx = Machine.Run(
                0xdd, 0x21, 0x00, 0x90,         // LD IX,9000
                0xdd, 0x36, 0x05, 0x81,         // LD (IX+5),81
                0xdd, 0xcb, 0x05, 0x06,         // RLC (IX+5)   -> 03, carry
                0xf5,                           // PUSH AF
                0xdd, 0xcb, 0x05, 0xf6,         // SET 6,(IX+5) -> 43
                0xdd, 0xcb, 0x05, 0x86,         // RES 0,(IX+5) -> 42
                0xdd, 0xcb, 0x05, 0x3e,         // SRL (IX+5)   -> 21
                0xdd, 0xcb, 0x05, 0x4e,         // BIT 1,(IX+5) -> Z
                0xfd, 0x21, 0x05, 0x90,         // LD IY,9005
                0xfd, 0x7e, 0x00,               // LD A,(IY+0)
                0x76);
            Assert.Equal(0x21, zx.mem[0x9005]);
            Assert.Equal(0x21, zx.A());
            Assert.Equal(0x40, zx.F() & 0x41);
            Assert.Equal(0x01, zx.mem[0xeffe] & 0x01);
        }

        [Fact]
        public void LdirCopiesAndCpirFinds()
        {
            Spectrum zx = Machine.Run(m => "HELLO".ToCharArray().Select((ch, i) => m.mem[0x9000 + i] = ch).ToArray(),
                0x21, 0x00, 0x90, 0x11, 0x00, 0x91, 0x01, 0x05, 0x00, 0xed, 0xb0,   // LDIR 5 bytes 9000 -> 9100
                0x21, 0x00, 0x90, 0x01, 0x05, 0x00, 0x3e, 0x4c, 0xed, 0xb1,         // CPIR for 'L'
                0x76);

            Assert.Equal("HELLO", new string(Enumerable.Range(0x9100, 5).Select(a => (char)zx.mem[a]).ToArray()));
            Assert.Equal(0x9105, zx.DE());
            Assert.Equal(0x9003, zx.HL());
            Assert.Equal(2, zx.BC());
            Assert.Equal(0x40, zx.F() & 0x40);
        }

        [Fact]
        public void PushPopAndExchangeWithTheStack()
        {
            // LD BC,1234; PUSH BC; LD HL,5678; EX (SP),HL; POP DE
            Spectrum zx = Machine.Run(0x01, 0x34, 0x12, 0xc5, 0x21, 0x78, 0x56, 0xe3, 0xd1, 0x76);
            Assert.Equal(0x1234, zx.HL());
            Assert.Equal(0x5678, zx.DE());
            Assert.Equal(0xf000, zx.SP());

            // LD HL,1234; LD (FFFF),HL: the high byte wraps to 0, in the ROM, where it is dropped
            zx = Machine.Run(0x21, 0x34, 0x12, 0x22, 0xff, 0xff, 0x76);
            Assert.Equal(0x34, zx.mem[0xffff]);
        }

        [Fact]
        public void CallAndReturnOnACondition()
        {
            // LD DE,0; XOR A; CALL NZ,8100; CALL Z,8100; HALT, and at 8100 INC DE; RET NZ; INC DE; RET Z
            Spectrum zx = Machine.Run(m => new[] { 0x13, 0xc0, 0x13, 0xc8 }.CopyTo(m.mem, 0x8100),
                0x11, 0x00, 0x00, 0xaf, 0xc4, 0x00, 0x81, 0xcc, 0x00, 0x81, 0x76);

            Assert.Equal(2, zx.DE());
            Assert.Equal(0x800a, zx.PC());
            Assert.Equal(0xf000, zx.SP());
        }

        [Fact]
        public void DjnzLoopsUntilBIsZero()
        {
            // LD B,5; XOR A; loop: ADD A,2; DJNZ loop
            Spectrum zx = Machine.Run(0x06, 0x05, 0xaf, 0xc6, 0x02, 0x10, 0xfc, 0x76);
            Assert.Equal(10, zx.A());
            Assert.Equal(0, zx.B());
        }

        [Fact]
        public void AnIm2InterruptEndsTheFrameAndLeavesHalt()
        {
            // LD A,90; LD I,A; IM 2; EI; HALT, with the vector A000 at 90FF
            Spectrum zx = Machine.Run(m => { m.mem[0x90ff] = 0x00; m.mem[0x9100] = 0xa0; },
                0x3e, 0x90, 0xed, 0x47, 0xed, 0x5e, 0xfb, 0x76);

            Assert.Equal(0xa000, zx.PC());
            Assert.Equal(0x8008, zx.mem[0xeffe] | zx.mem[0xefff] << 8);
            Assert.False(zx.IFF1());
            Assert.Equal(1, zx.z80_interruptCounter);
        }

        [Fact]
        public void NoInterruptRightAfterEi()
        {
            // EI; LD A,5; HALT, started 4 T-states before the frame's end
            Spectrum zx = Machine.Run(m => m.local_tstates = -4, 0xfb, 0x3e, 0x05, 0x76);

            Assert.Equal(5, zx.A());
            Assert.Equal(0x38, zx.PC());
            Assert.Equal(0x8003, zx.mem[0xeffe] | zx.mem[0xefff] << 8);
        }
    }
}
