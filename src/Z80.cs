/*
 * Emulates a Z80 one frame at a time. execute() calls step() repeatedly. step() reads any DD/FD
 * prefixes into idx and hands the opcode to stepMain, stepCB or stepED; stepED passes block
 * instructions on to blockOp. Each of these returns the instruction's T-states. execute adds those
 * T-states and any contention delay gathered by peekb to local_tstates, then passes the elapsed
 * count to the tape and sound hooks and fills the beeper buffer. All decoders share the register
 * fields, and idx lets the same code address HL, IX or IY. The flags come from tables built once
 * in the static constructor.
 */
using System;

namespace cSharpSpectrum
{
    /// <summary>
    /// The Z80 core that Spectrum derives from. Opcodes are decoded by their bit fields (x, y, z,
    /// p, q); DD and FD select IX or IY in place of HL. Memory writes and port I/O go through the
    /// virtual members that the machine overrides. A frame runs local_tstates from
    /// -tstatesPerInterrupt up to 0, then calls Interrupt().
    /// </summary>
    public class Z80
    {
        // flag bits
        const int F_C = 0x01;
        /// <summary>
        /// Masks for F; F_3 and F_5 are the two bits that many results copy straight from the
        /// value.
        /// </summary>
        const int F_N = 0x02;
        const int F_PV = 0x04;
        const int F_3 = 0x08;
        const int F_H = 0x10;
        const int F_5 = 0x20;
        const int F_Z = 0x40;
        const int F_S = 0x80;

        // samples of beeper sound in one frame (44100 Hz / 50)
        const int nSamplesPerFrame = 882;

        /// <summary>
        /// One int per address. Writes go through the virtual PokeB, while peekb reads the array
        /// directly.
        /// </summary>
        public int[] mem = new int[65536];

        /// <summary>
        /// T-states per 50 Hz frame; for example, 3.5 MHz gives 70000.
        /// </summary>
        public int tstatesPerInterrupt;

        // registers; B and C are kept as bytes, DE, HL, IX and IY as pairs
        public int _A, _B, _C;
        public int _DE, _HL, _IX, _PC;
        /// <summary>
        /// The alternate registers, each held as one 16-bit pair and swapped in by ex_af_af and
        /// exx.
        /// </summary>
        public int _AF_;
        public bool _IFF2;
        private int _F, _IY, _SP;
        private int _BC_, _DE_, _HL_;
        private int _I, _R, _IM;
        private bool _IFF1;
        private bool halted;

        // T-states, counting up to 0 at the next interrupt
        public int local_tstates;
        public int glTStatesPerLine;
        public int glTStatesAtTop;
        public int glTStatesAtBottom;
        /// <summary>
        /// Delay per T-state, read by glContentionTable; null means no contention.
        /// </summary>
        public int[] glContentionTableValue;
        /// <summary>
        /// Gathered by peekb during one instruction; execute adds it to local_tstates and resets
        /// it.
        /// </summary>
        public int glContendedMemoryDelay;

        public bool zx_running;
        public int z80_newBorder;
        public int borderChangeCount;
        public int z80_interruptCounter;
        public int intcounter;
        public int opcounter;

        // beeper
        public int bleeperValue;
        /// <summary>
        /// Beeper levels set 48 either side of the 128 middle.
        /// </summary>
        public int bBeepOn = 128 + 48;
        public int bBeepOff = 128 - 48;
        public byte[] waveoutbuffer = new byte[nSamplesPerFrame];
        /// <summary>
        /// The next slot of waveoutbuffer to fill. Reset sets it to 0, and execute stops writing
        /// once it reaches the buffer length.
        /// </summary>
        public int lWavePtr;
        public int lEarVal;

        // tape accelerator
        public bool ed_Detected;
        /// <summary>
        /// Set by stepMain whenever AND 0x20 or AND 0x40 runs.
        /// </summary>
        public bool ed_AND32AND64;
        public bool ed_InLoop;

        // 0 = HL, 1 = IX, 2 = IY for the instruction being executed
        private int idx;
        // set by EI: no interrupt is taken before the next instruction has run
        private bool eiDelay;

        /// <summary>
        /// sz holds S, 3 and 5 copied from the value, plus Z for zero; szp adds PV for even parity.
        /// </summary>
        private static int[] sz = new int[256];
        private static int[] szp = new int[256];

        static Z80()
        {
            for (int i = 0; i < 256; i++)
            {
                sz[i] = (i & (F_S | F_3 | F_5)) | (i == 0 ? F_Z : 0);
                // Folds the byte's parity into bit 0. For example, for 3: p is 3, stays 3, then
                // becomes 2; bit 0 is 0, meaning even parity, so PV is set.
                int p = i ^ (i >> 4);
                p ^= p >> 2;
                p ^= p >> 1;
                szp[i] = sz[i] | ((p & 1) == 0 ? F_PV : 0);
            }
        }

        public Z80(double clockMHz)
        {
            // Frame length from the clock; for example, 3.5 gives 70000, and the count starts at
            // -70000.
            tstatesPerInterrupt = (int)(clockMHz * 1000000 / 50);
            local_tstates = -tstatesPerInterrupt;
            _A = 0xff;
            _F = 0xff;
            _SP = 0xffff;
        }

        #region registers
        public int A() { return _A; }
        /// <summary>
        /// Each setter masks its value to the register's width, so callers can pass unmasked
        /// results.
        /// </summary>
        public void A(int v) { _A = v & 0xff; }
        public int F() { return _F; }
        public void F(int v) { _F = v & 0xff; }
        public int B() { return _B; }
        public void B(int v) { _B = v & 0xff; }
        public int C() { return _C; }
        public void C(int v) { _C = v & 0xff; }
        /// <summary>
        /// D and E live inside _DE; each setter keeps the other half of the pair unchanged.
        /// </summary>
        public int D() { return _DE >> 8; }
        public void D(int v) { _DE = (v & 0xff) << 8 | _DE & 0xff; }
        public int E() { return _DE & 0xff; }
        public void E(int v) { _DE = _DE & 0xff00 | v & 0xff; }
        public int H() { return _HL >> 8; }
        public void H(int v) { _HL = (v & 0xff) << 8 | _HL & 0xff; }
        public int L() { return _HL & 0xff; }
        public void L(int v) { _HL = _HL & 0xff00 | v & 0xff; }
        public int AF() { return _A << 8 | _F; }
        public void AF(int v) { _A = v >> 8 & 0xff; _F = v & 0xff; }
        public int BC() { return _B << 8 | _C; }
        public void BC(int v) { _B = v >> 8 & 0xff; _C = v & 0xff; }
        public int DE() { return _DE; }
        public void DE(int v) { _DE = v & 0xffff; }
        public int HL() { return _HL; }
        public void HL(int v) { _HL = v & 0xffff; }
        public int IX() { return _IX; }
        public void IX(int v) { _IX = v & 0xffff; }
        public int IY() { return _IY; }
        public void IY(int v) { _IY = v & 0xffff; }
        public int SP() { return _SP; }
        public void SP(int v) { _SP = v & 0xffff; }
        public int PC() { return _PC; }
        public void PC(int v) { _PC = v & 0xffff; }
        public int I() { return _I; }
        public void I(int v) { _I = v & 0xff; }
        public int R() { return _R; }
        public void R(int v) { _R = v & 0xff; }
        public int IM() { return _IM; }
        public void IM(int v) { _IM = v; }
        public bool IFF1() { return _IFF1; }
        public void IFF1(bool v) { _IFF1 = v; }
        public bool IFF2() { return _IFF2; }
        public void IFF2(bool v) { _IFF2 = v; }

        public void exx()
        {
            // BC is held as two bytes, so it is swapped through BC(); DE and HL swap as whole
            // pairs.
            int t = BC(); BC(_BC_); _BC_ = t;
            t = _DE; _DE = _DE_; _DE_ = t;
            t = _HL; _HL = _HL_; _HL_ = t;
        }

        public void ex_af_af()
        {
            int t = AF(); AF(_AF_); _AF_ = t;
        }

        public void pushpc() { push(_PC); }
        public void poppc() { _PC = pop(); }

        /// <summary>Counts n memory refreshes: the low 7 bits of R step, bit 7 stays.</summary>
        public void REFRESH(int n)
        {
            // For example, R=0xFF with n=1 gives 0x80: bit 7 is kept and the low 7 bits wrap.
            _R = (_R & 0x80) | ((_R + n) & 0x7f);
        }
        #endregion

        #region overridden by the machine
        /// <summary>
        /// With no device attached every port reads 0xff.
        /// </summary>
        public virtual int In(int port) { return 0xff; }
        public virtual void Out(int port, int outByte, int tstates) { }
        public virtual void PokeB(int addr, int newByte) { mem[addr] = newByte; }
        public virtual void PokeW(int addr, int word)
        {
            PokeB(addr, word & 0xff);
            // The high byte's address wraps, so a word written at 0xffff puts its high byte at
            // 0x0000.
            PokeB((addr + 1) & 0xffff, word >> 8);
        }
        /// <summary>
        /// Hooks that execute calls after each instruction with its T-states, or at the trap
        /// addresses.
        /// </summary>
        public virtual void checkTape(int tstates) { }
        public virtual void checkSoundIn(int tstates) { }
        public virtual void startTape() { }
        public virtual void Hook_SAVEStream() { }

        /// <summary>
        /// The maskable interrupt at the end of a frame. When IFF1 is set it leaves HALT, pushes PC,
        /// clears IFF1 and IFF2 and jumps as the interrupt mode says. Returns the T-states taken.
        /// </summary>
        public virtual int Interrupt()
        {
            z80_interruptCounter++;
            intcounter++;
            // The counters advance even when interrupts are disabled. Returning 0 makes execute
            // add no extra T-states.
            if (!_IFF1)
            {
                return 0;
            }
            if (halted)
            {
                halted = false;
                // While halted, PC points at the HALT opcode, so it is moved past it before being
                // pushed.
                _PC = (_PC + 1) & 0xffff;
            }
            _IFF1 = _IFF2 = false;
            REFRESH(1);
            push(_PC);
            if (_IM == 2)
            {
                // Mode 2 reads its target from the word at I*256+0xff; for example, I=0x3B reads
                // from 0x3BFF. Every other mode jumps to 0x38.
                _PC = peekw(_I << 8 | 0xff);
                return 19;
            }
            _PC = 0x38;
            return 13;
        }

        /// <summary>Registers as at power-on.</summary>
        public virtual void Reset()
        {
            _PC = 0;
            _IFF1 = _IFF2 = false;
            _IM = 0;
            _I = _R = 0;
            AF(0xffff);
            _SP = 0xffff;
            halted = false;
            eiDelay = false;
            // Restarts the frame count and the beeper buffer as well as the registers.
            local_tstates = -tstatesPerInterrupt;
            z80_interruptCounter = 0;
            lWavePtr = 0;
        }
        #endregion

        /// <summary>The contention delay at a T-state (counted from the frame's start) for n accesses.</summary>
        public int glContentionTable(int tstate, int n)
        {
            // Outside the table, or with no table at all, there is no delay.
            if (glContentionTableValue == null || tstate < 0 || tstate >= glContentionTableValue.Length)
            {
                return 0;
            }
            return glContentionTableValue[tstate] * n;
        }

        #region memory
        private int peekb(int addr)
        {
            // Only 0x4000 to 0x7FFF adds delay, which is looked up at -local_tstates.
            if ((addr & 0xc000) == 0x4000)
            {
                glContendedMemoryDelay += glContentionTable(-local_tstates, 1);
            }
            return mem[addr];
        }

        private int peekw(int addr)
        {
            // The second address wraps, so a word read at 0xffff takes its high byte from 0x0000.
            return peekb(addr) | peekb((addr + 1) & 0xffff) << 8;
        }

        private int fetch()
        {
            int v = peekb(_PC);
            _PC = (_PC + 1) & 0xffff;
            return v;
        }

        private int fetchw()
        {
            int v = peekw(_PC);
            _PC = (_PC + 2) & 0xffff;
            return v;
        }

        private int fetchOpcode()
        {
            // Only opcode fetches advance R; operands and displacements read through fetch do not.
            REFRESH(1);
            return fetch();
        }

        private void push(int v)
        {
            // SP drops before the write, and the write goes through PokeW, so the machine sees
            // every stack store.
            _SP = (_SP - 2) & 0xffff;
            PokeW(_SP, v);
        }

        private int pop()
        {
            int v = peekw(_SP);
            _SP = (_SP + 2) & 0xffff;
            return v;
        }
        #endregion

        /// <summary>
        /// Runs one frame: instructions until local_tstates reaches 0, then the interrupt. Does
        /// nothing while zx_running is false.
        /// </summary>
        public void execute()
        {
            if (!zx_running)
            {
                return;
            }
            while (true)
            {
                // The frame ends when local_tstates reaches 0, unless an EI has just run.
                // Subtracting keeps any overshoot: 5 becomes -69995, and adding 13 for the
                // interrupt gives -69982.
                if (local_tstates >= 0 && !eiDelay)
                {
                    local_tstates -= tstatesPerInterrupt;
                    local_tstates += Interrupt();
                    return;
                }
                // Cleared before the instruction runs, so exactly one instruction follows EI
                // before the interrupt can be taken.
                eiDelay = false;

                // tape traps in the ROM: LD-BYTES after its set-up, and SA-BYTES
                if (_PC == 0x056b)
                {
                    startTape();
                }
                else if (_PC == 0x04c2)
                {
                    Hook_SAVEStream();
                }

                int start = local_tstates;
                local_tstates += step();
                local_tstates += glContendedMemoryDelay;
                glContendedMemoryDelay = 0;
                // The elapsed count includes contention, so the tape and sound hooks see the real
                // time taken.
                int t = local_tstates - start;

                checkTape(t);
                checkSoundIn(t);
                opcounter++;

                // one beeper sample each 1/882 of the frame
                int sample = (int)((long)(local_tstates + tstatesPerInterrupt) * nSamplesPerFrame / tstatesPerInterrupt);
                while (lWavePtr < sample && lWavePtr < waveoutbuffer.Length)
                {
                    // Each sample is the beeper level plus the ear value.
                    waveoutbuffer[lWavePtr++] = (byte)(bleeperValue + lEarVal);
                }
            }
        }

        #region operands
        private int xy()
        {
            return idx == 0 ? _HL : idx == 1 ? _IX : _IY;
        }

        private void xy(int v)
        {
            v &= 0xffff;
            if (idx == 0) _HL = v;
            else if (idx == 1) _IX = v;
            else _IY = v;
        }

        /// <summary>The address of (HL), or of (IX+d) and (IY+d) with the displacement fetched.</summary>
        private int memAddr()
        {
            if (idx == 0)
            {
                return _HL;
            }
            // The displacement is signed; for example, 0xFE means -2.
            return (xy() + (sbyte)fetch()) & 0xffff;
        }

        /// <summary>Register r (B C D E H L - A); with ix set, H and L stand for IXH/IXL or IYH/IYL.</summary>
        private int reg(int r, bool ix)
        {
            switch (r)
            {
                case 0: return _B;
                case 1: return _C;
                case 2: return _DE >> 8;
                case 3: return _DE & 0xff;
                // Callers pass ix as false whenever the instruction also uses (IX+d), so that H
                // and L then mean the real H and L.
                case 4: return (ix ? xy() : _HL) >> 8;
                case 5: return (ix ? xy() : _HL) & 0xff;
                default: return _A;
            }
        }

        private void reg(int r, bool ix, int v)
        {
            v &= 0xff;
            switch (r)
            {
                case 0: _B = v; break;
                case 1: _C = v; break;
                case 2: _DE = v << 8 | _DE & 0xff; break;
                case 3: _DE = _DE & 0xff00 | v; break;
                case 4: if (ix) xy(v << 8 | xy() & 0xff); else _HL = v << 8 | _HL & 0xff; break;
                case 5: if (ix) xy(xy() & 0xff00 | v); else _HL = _HL & 0xff00 | v; break;
                default: _A = v; break;
            }
        }

        /// <summary>Register pair p: BC DE HL SP, or with af BC DE HL AF.</summary>
        private int rp(int p, bool af)
        {
            switch (p)
            {
                case 0: return BC();
                case 1: return _DE;
                case 2: return xy();
                // Slot 3 is AF only for PUSH and POP, which pass af as true; every other caller
                // gets SP.
                default: return af ? AF() : _SP;
            }
        }

        private void rp(int p, bool af, int v)
        {
            v &= 0xffff;
            switch (p)
            {
                case 0: BC(v); break;
                case 1: _DE = v; break;
                case 2: xy(v); break;
                default: if (af) AF(v); else _SP = v; break;
            }
        }

        /// <summary>Condition y: NZ Z NC C PO PE P M.</summary>
        private bool cond(int y)
        {
            // y pairs select the flag: 0/1 Z, 2/3 C, 4/5 PV, 6/7 S. An even y is true when the
            // flag is clear and an odd y when it is set; for example, y=0 is true when Z is clear.
            int mask = y < 2 ? F_Z : y < 4 ? F_C : y < 6 ? F_PV : F_S;
            return ((_F & mask) != 0) == ((y & 1) != 0);
        }
        #endregion

        #region arithmetic
        /// <summary>ALU operation y on A: ADD ADC SUB SBC AND XOR OR CP.</summary>
        private void alu(int y, int v)
        {
            int a = _A;
            int c = _F & F_C;
            int r;
            switch (y)
            {
                case 0:
                case 1:
                    r = a + v + (y == 1 ? c : 0);
                    // Carry is bit 8 of the sum and half-carry is bit 4 of a^v^r. Overflow, when
                    // both operands share a sign the result lacks, is shifted from bit 7 down to
                    // PV. For example, 0x7F+0x01 gives 0x80 with S, H and PV set and C clear.
                    _F = sz[r & 0xff] | (r >> 8 & F_C) | ((a ^ v ^ r) & F_H) | (((a ^ ~v) & (a ^ r) & 0x80) >> 5);
                    _A = r & 0xff;
                    break;
                case 2:
                case 3:
                case 7:
                    r = a - v - (y == 3 ? c : 0);
                    // A negative r sets bit 8 through two's complement, so carry becomes the
                    // borrow. Overflow occurs when the operands' signs differ and the result's
                    // sign differs from A's.
                    _F = sz[r & 0xff] | (r >> 8 & F_C) | F_N | ((a ^ v ^ r) & F_H) | (((a ^ v) & (a ^ r) & 0x80) >> 5);
                    if (y == 7)
                    {
                        // CP takes bits 3 and 5 from the operand
                        _F = _F & ~(F_3 | F_5) | v & (F_3 | F_5);
                    }
                    else
                    {
                        _A = r & 0xff;
                    }
                    break;
                case 4:
                    _A = a & v;
                    // AND sets H, while XOR and OR clear it; none of the three keeps the carry.
                    _F = szp[_A] | F_H;
                    break;
                case 5:
                    _A = a ^ v;
                    _F = szp[_A];
                    break;
                default:
                    _A = a | v;
                    _F = szp[_A];
                    break;
            }
        }

        private int inc8(int v)
        {
            int r = (v + 1) & 0xff;
            // Carry is kept. H is set when the low nibble wraps to 0, and PV is set only for 0x7F
            // going to 0x80.
            _F = (_F & F_C) | sz[r] | ((r & 0x0f) == 0 ? F_H : 0) | (r == 0x80 ? F_PV : 0);
            return r;
        }

        private int dec8(int v)
        {
            int r = (v - 1) & 0xff;
            // H is set when the low nibble borrows to F, and PV is set only for 0x80 going to
            // 0x7F.
            _F = (_F & F_C) | F_N | sz[r] | ((r & 0x0f) == 0x0f ? F_H : 0) | (r == 0x7f ? F_PV : 0);
            return r;
        }

        private int add16(int a, int b)
        {
            int r = a + b;
            // Keeps S, Z and PV. Carry comes from bit 16, half-carry from bit 12, and bits 3 and 5
            // from the result's high byte.
            _F = (_F & (F_S | F_Z | F_PV)) | (r >> 16 & F_C) | ((a ^ b ^ r) >> 8 & F_H) | (r >> 8 & (F_3 | F_5));
            return r & 0xffff;
        }

        /// <summary>ADC HL or SBC HL: all flags from the 16-bit result.</summary>
        private int adcsbc16(int a, int b, bool sub)
        {
            int c = _F & F_C;
            int r = sub ? a - b - c : a + b + c;
            int ov = sub ? (a ^ b) & (a ^ r) : (a ^ ~b) & (a ^ r);
            // S, 3 and 5 come from the high byte. Overflow bit 15 is shifted down to bit 2, which
            // is PV.
            _F = (r >> 8 & (F_S | F_3 | F_5)) | ((r & 0xffff) == 0 ? F_Z : 0) | (r >> 16 & F_C) | (sub ? F_N : 0)
                | ((a ^ b ^ r) >> 8 & F_H) | ((ov & 0x8000) >> 13);
            return r & 0xffff;
        }

        /// <summary>CB rotate or shift y: RLC RRC RL RR SLA SRA SLL SRL.</summary>
        private int rot(int y, int v)
        {
            int c;
            switch (y)
            {
                // c is the bit shifted out; F_C is bit 0, so c is ORed into F directly.
                case 0: c = v >> 7; v = v << 1 | c; break;
                case 1: c = v & 1; v = v >> 1 | c << 7; break;
                case 2: c = v >> 7; v = v << 1 | _F & F_C; break;
                case 3: c = v & 1; v = v >> 1 | (_F & F_C) << 7; break;
                case 4: c = v >> 7; v = v << 1; break;
                // Case 5 keeps bit 7, and case 6 shifts a 1 into bit 0.
                case 5: c = v & 1; v = v >> 1 | v & 0x80; break;
                case 6: c = v >> 7; v = v << 1 | 1; break;
                default: c = v & 1; v = v >> 1; break;
            }
            v &= 0xff;
            _F = szp[v] | c;
            return v;
        }

        private void bit(int b, int v)
        {
            int r = v & (1 << b);
            // Z and PV are set when the tested bit is 0, S only for bit 7 when it is set, and bits
            // 3 and 5 come from the operand.
            _F = (_F & F_C) | F_H | (v & (F_3 | F_5)) | (r == 0 ? F_Z | F_PV : 0) | (r & F_S);
        }

        private void daa()
        {
            int a = _A;
            int diff = 0;
            int c = _F & F_C;
            // A correction of 6 applies when H is set or the low nibble is above 9, and 0x60 when
            // carry is set or A is above 0x99, which also sets carry. For example, 0x15+0x27 gives
            // 0x3C, which becomes 0x42 with H set.
            if ((_F & F_H) != 0 || (a & 0x0f) > 9)
            {
                diff = 6;
            }
            if (c != 0 || a > 0x99)
            {
                diff |= 0x60;
                c = F_C;
            }
            int h;
            if ((_F & F_N) != 0)
            {
                // After a subtraction, H stays only if it was already set and the low nibble is
                // below 6.
                h = (_F & F_H) != 0 && (a & 0x0f) < 6 ? F_H : 0;
                a -= diff;
            }
            else
            {
                h = (a & 0x0f) > 9 ? F_H : 0;
                a += diff;
            }
            _A = a & 0xff;
            _F = szp[_A] | c | h | (_F & F_N);
        }
        #endregion

        /// <summary>Executes one instruction with its prefixes; returns its T-states.</summary>
        private int step()
        {
            // While halted, each step costs 4 T-states and advances R, and PC stays on the HALT.
            if (halted)
            {
                REFRESH(1);
                return 4;
            }
            int t = 0;
            idx = 0;
            int op = fetchOpcode();
            // With chained prefixes the last one wins, at 4 T-states each; for example, DD FD 21
            // loads IY.
            while (op == 0xdd || op == 0xfd)
            {
                idx = op == 0xdd ? 1 : 2;
                t += 4;
                op = fetchOpcode();
            }
            if (op == 0xed)
            {
                // ED instructions ignore a preceding DD or FD.
                idx = 0;
                return t + stepED(fetchOpcode());
            }
            if (op == 0xcb)
            {
                return t + stepCB();
            }
            return t + stepMain(op);
        }

        private int stepMain(int op)
        {
            // Splits the opcode into its bit fields; for example, 0x3E gives x=0, y=7, z=6, p=3,
            // q=1.
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            bool ix = idx != 0;
            int addr, v;
            switch (x)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            switch (y)
                            {
                                case 0: return 4;
                                case 1: ex_af_af(); return 4;
                                case 2:
                                    // B is decremented and the branch is taken while B is nonzero;
                                    // the offset is relative to PC after the offset byte.
                                    v = (sbyte)fetch();
                                    _B = (_B - 1) & 0xff;
                                    if (_B != 0) { _PC = (_PC + v) & 0xffff; return 13; }
                                    return 8;
                                case 3:
                                    v = (sbyte)fetch();
                                    _PC = (_PC + v) & 0xffff;
                                    return 12;
                                default:
                                    v = (sbyte)fetch();
                                    // Only the first four conditions exist here, so y-4 runs from
                                    // 0 to 3.
                                    if (cond(y - 4)) { _PC = (_PC + v) & 0xffff; return 12; }
                                    return 7;
                            }
                        case 1:
                            if (q == 0) { rp(p, false, fetchw()); return 10; }
                            // rp(2) is xy, so DD 29 adds IX to itself.
                            xy(add16(xy(), rp(p, false)));
                            return 11;
                        case 2:
                            switch (y)
                            {
                                case 0: PokeB(BC(), _A); return 7;
                                case 1: _A = peekb(BC()); return 7;
                                case 2: PokeB(_DE, _A); return 7;
                                case 3: _A = peekb(_DE); return 7;
                                case 4: PokeW(fetchw(), xy()); return 16;
                                case 5: xy(peekw(fetchw())); return 16;
                                case 6: PokeB(fetchw(), _A); return 13;
                                default: _A = peekb(fetchw()); return 13;
                            }
                        case 3:
                            // Changes no flags; the setter masks the result, so 0xFFFF+1 becomes
                            // 0.
                            rp(p, false, rp(p, false) + (q == 0 ? 1 : -1));
                            return 6;
                        case 4:
                        case 5:
                            if (y == 6)
                            {
                                // memAddr fetches the displacement before the read.
                                addr = memAddr();
                                v = peekb(addr);
                                PokeB(addr, z == 4 ? inc8(v) : dec8(v));
                                return ix ? 19 : 11;
                            }
                            reg(y, ix, z == 4 ? inc8(reg(y, ix)) : dec8(reg(y, ix)));
                            return 4;
                        case 6:
                            if (y == 6)
                            {
                                addr = memAddr();
                                // The displacement comes before the immediate byte, so memAddr
                                // must run before fetch.
                                PokeB(addr, fetch());
                                return ix ? 15 : 10;
                            }
                            reg(y, ix, fetch());
                            return 7;
                        default:
                            int a = _A, c;
                            switch (y)
                            {
                                // These A rotates keep S, Z and PV, unlike the CB forms, which set
                                // every flag from the result.
                                case 0: c = a >> 7; _A = (a << 1 | c) & 0xff; break;
                                case 1: c = a & 1; _A = a >> 1 | c << 7; break;
                                case 2: c = a >> 7; _A = (a << 1 | _F & F_C) & 0xff; break;
                                case 3: c = a & 1; _A = a >> 1 | (_F & F_C) << 7; break;
                                case 4: daa(); return 4;
                                case 5:
                                    _A ^= 0xff;
                                    _F = (_F & (F_S | F_Z | F_PV | F_C)) | F_H | F_N | (_A & (F_3 | F_5));
                                    return 4;
                                case 6:
                                    _F = (_F & (F_S | F_Z | F_PV)) | F_C | (_A & (F_3 | F_5));
                                    return 4;
                                default:
                                    // CCF copies the old carry into H, then inverts the carry.
                                    _F = (_F & (F_S | F_Z | F_PV)) | ((_F & F_C) != 0 ? F_H : F_C) | (_A & (F_3 | F_5));
                                    return 4;
                            }
                            _F = (_F & (F_S | F_Z | F_PV)) | (_A & (F_3 | F_5)) | c;
                            return 4;
                    }
                case 1:
                    if (op == 0x76)
                    {
                        // HALT: repeats NOPs until an interrupt
                        halted = true;
                        // PC is stepped back onto the HALT, so nothing further executes until
                        // Interrupt moves it on.
                        _PC = (_PC - 1) & 0xffff;
                        return 4;
                    }
                    if (y == 6)
                    {
                        // ix is false for the register operand, so DD 74 d stores H, not IXH.
                        PokeB(memAddr(), reg(z, false));
                        return ix ? 15 : 7;
                    }
                    if (z == 6)
                    {
                        reg(y, false, peekb(memAddr()));
                        return ix ? 15 : 7;
                    }
                    reg(y, ix, reg(z, ix));
                    return 4;
                case 2:
                    if (z == 6)
                    {
                        alu(y, peekb(memAddr()));
                        return ix ? 15 : 7;
                    }
                    alu(y, reg(z, ix));
                    return 4;
                default:
                    switch (z)
                    {
                        case 0:
                            if (cond(y)) { _PC = pop(); return 11; }
                            return 5;
                        case 1:
                            if (q == 0) { rp(p, true, pop()); return 10; }
                            switch (p)
                            {
                                case 0: _PC = pop(); return 10;
                                case 1: exx(); return 4;
                                case 2: _PC = xy(); return 4;
                                default: _SP = xy(); return 6;
                            }
                        case 2:
                            v = fetchw();
                            if (cond(y)) { _PC = v; }
                            return 10;
                        case 3:
                            switch (y)
                            {
                                case 0: _PC = fetchw(); return 10;
                                // A supplies the high byte of the port address.
                                case 2: v = fetch(); Out(_A << 8 | v, _A, local_tstates); return 11;
                                case 3: v = fetch(); _A = In(_A << 8 | v) & 0xff; return 11;
                                case 4:
                                    v = peekw(_SP);
                                    PokeW(_SP, xy());
                                    xy(v);
                                    return 19;
                                case 5: v = _DE; _DE = _HL; _HL = v; return 4;
                                case 6: _IFF1 = _IFF2 = false; return 4;
                                // eiDelay makes execute hold off the interrupt for one
                                // instruction.
                                default: _IFF1 = _IFF2 = true; eiDelay = true; return 4;
                            }
                        case 4:
                            v = fetchw();
                            if (cond(y)) { push(_PC); _PC = v; return 17; }
                            return 10;
                        case 5:
                            if (q == 0) { push(rp(p, true)); return 11; }
                            v = fetchw();
                            push(_PC);
                            _PC = v;
                            return 17;
                        case 6:
                            v = fetch();
                            // Recorded before the ALU runs, for the tape accelerator.
                            if (y == 4 && (v == 0x20 || v == 0x40))
                            {
                                // AND 32 or AND 64: the edge test of a tape loader
                                ed_AND32AND64 = true;
                            }
                            alu(y, v);
                            return 7;
                        default:
                            push(_PC);
                            // The target is y*8; for example, 0xFF goes to 0x38.
                            _PC = y << 3;
                            return 11;
                    }
            }
        }

        /// <summary>CB, DDCB and FDCB: rotates and shifts, BIT, RES and SET.</summary>
        private int stepCB()
        {
            int addr = -1;
            int op;
            // The displacement comes first, and the opcode is read with fetch, so only the prefix
            // and CB advance R.
            if (idx != 0)
            {
                // DD CB d op: the displacement comes before the opcode
                addr = memAddr();
                op = fetch();
            }
            else
            {
                op = fetchOpcode();
                if ((op & 7) == 6)
                {
                    addr = _HL;
                }
            }
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            int v = addr < 0 ? reg(z, false) : peekb(addr);
            if (x == 1)
            {
                bit(y, v);
                // The prefix's 4 T-states are added by step, so a DDCB BIT totals 20.
                return idx != 0 ? 16 : addr < 0 ? 8 : 12;
            }
            if (x == 0) v = rot(y, v);
            else if (x == 2) v &= ~(1 << y);
            else v |= 1 << y;
            if (addr >= 0)
            {
                PokeB(addr, v);
            }
            // Plain CB register forms store their result here, since there is no address to write
            // to.
            if (addr < 0 || (idx != 0 && z != 6))
            {
                // DDCB forms with a register operand also copy the result there
                reg(z, false, v);
            }
            return idx != 0 ? 19 : addr < 0 ? 8 : 15;
        }

        private int stepED(int op)
        {
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
            int v;
            if (x == 1)
            {
                switch (z)
                {
                    case 0:
                        // The port is the full BC. With y=6 only the flags are set.
                        v = In(BC()) & 0xff;
                        if (y != 6) reg(y, false, v);
                        _F = (_F & F_C) | szp[v];
                        return 12;
                    case 1:
                        // With y=6 the value sent is 0.
                        Out(BC(), y == 6 ? 0 : reg(y, false), local_tstates);
                        return 12;
                    case 2:
                        // q=0 is SBC and q=1 is ADC; idx is 0 here, so the target is always HL.
                        _HL = adcsbc16(_HL, rp(p, false), q == 0);
                        return 15;
                    case 3:
                        v = fetchw();
                        // rp 3 is SP and rp 2 is HL, because stepED runs with idx 0.
                        if (q == 0) PokeW(v, rp(p, false));
                        else rp(p, false, peekw(v));
                        return 20;
                    case 4:
                        v = _A;
                        // Subtracting from 0; for example, 0x01 gives 0xFF with C set.
                        _A = 0;
                        alu(2, v);
                        return 8;
                    case 5:
                        // Copying IFF2 back restores the interrupt state saved when the interrupt
                        // was taken.
                        _IFF1 = _IFF2;
                        _PC = pop();
                        return 14;
                    case 6:
                        // The mode follows y&3: 0 and 1 give 0, 2 gives 1, and 3 gives 2.
                        _IM = (y & 3) == 0 || (y & 3) == 1 ? 0 : (y & 3) - 1;
                        return 8;
                    default:
                        switch (y)
                        {
                            case 0: _I = _A; return 9;
                            case 1: _R = _A; return 9;
                            case 2:
                            case 3:
                                _A = y == 2 ? _I : _R;
                                // PV reports IFF2.
                                _F = (_F & F_C) | sz[_A] | (_IFF2 ? F_PV : 0);
                                return 9;
                            case 4:
                                v = peekb(_HL);
                                // For example, A=0x12 and (HL)=0x34 give (HL)=0x23 and A=0x14.
                                PokeB(_HL, (_A << 4 | v >> 4) & 0xff);
                                _A = _A & 0xf0 | v & 0x0f;
                                _F = (_F & F_C) | szp[_A];
                                return 18;
                            case 5:
                                v = peekb(_HL);
                                // For example, A=0x12 and (HL)=0x34 give (HL)=0x42 and A=0x13.
                                PokeB(_HL, (v << 4 | _A & 0x0f) & 0xff);
                                _A = _A & 0xf0 | v >> 4;
                                _F = (_F & F_C) | szp[_A];
                                return 18;
                            default:
                                return 8;
                        }
                }
            }
            // Block forms have y 4 to 7 and z 0 to 3; every other ED opcode costs 8 T-states and
            // does nothing.
            if (x == 2 && z <= 3 && y >= 4)
            {
                return blockOp(y, z);
            }
            return 8;
        }

        /// <summary>LDI CPI INI OUTI (y = 4), the D forms (5) and the repeating forms (6, 7).</summary>
        private int blockOp(int y, int z)
        {
            // An even y steps the addresses up and an odd y steps them down, so y=5 and y=7 are
            // the decrementing forms.
            int dir = (y & 1) == 0 ? 1 : -1;
            bool repeat = y >= 6;
            bool again = false;
            int v;
            switch (z)
            {
                case 0:
                    v = peekb(_HL);
                    PokeB(_DE, v);
                    _DE = (_DE + dir) & 0xffff;
                    _HL = (_HL + dir) & 0xffff;
                    BC(BC() - 1);
                    v += _A;
                    // PV is set while BC is nonzero. Bit 3 of A plus the byte goes to F_3, and its
                    // bit 1 goes to F_5.
                    _F = (_F & (F_S | F_Z | F_C)) | (BC() != 0 ? F_PV : 0) | (v & F_3) | (v << 4 & F_5);
                    again = BC() != 0;
                    break;
                case 1:
                    v = peekb(_HL);
                    int r = (_A - v) & 0xff;
                    _HL = (_HL + dir) & 0xffff;
                    BC(BC() - 1);
                    int h = (_A ^ v ^ r) & F_H;
                    // n is the result less the half-borrow; its bits 3 and 1 feed F_3 and F_5.
                    int n = r - (h != 0 ? 1 : 0);
                    _F = (_F & F_C) | F_N | (sz[r] & ~(F_3 | F_5)) | h | (BC() != 0 ? F_PV : 0) | (n & F_3) | (n << 4 & F_5);
                    // The repeating form stops on a match or when BC reaches 0.
                    again = BC() != 0 && r != 0;
                    break;
                case 2:
                    v = In(BC()) & 0xff;
                    PokeB(_HL, v);
                    _HL = (_HL + dir) & 0xffff;
                    _B = (_B - 1) & 0xff;
                    _F = sz[_B] | F_N;
                    again = _B != 0;
                    break;
                default:
                    v = peekb(_HL);
                    // B is decremented before Out, so the port's high byte is the new B.
                    _B = (_B - 1) & 0xff;
                    Out(BC(), v, local_tstates);
                    _HL = (_HL + dir) & 0xffff;
                    _F = sz[_B] | F_N;
                    again = _B != 0;
                    break;
            }
            if (repeat && again)
            {
                // PC moves back over the two ED bytes, so the next step runs the instruction
                // again. Each pass costs 21 T-states, and the last costs 16.
                _PC = (_PC - 2) & 0xffff;
                return 21;
            }
            return 16;
        }
    }
}
