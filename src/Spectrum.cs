using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;

using WaveLib;
using WaveOut;


namespace cSharpSpectrum
{
    /// <summary>
    /// Spectrum machine layer over the Z80 core. It handles port I/O, screen memory contention, the
    /// keyboard matrix, beeper and ear input, the tape-loop accelerator and the snapshot and ROM
    /// loaders.
    /// </summary>
    public class Spectrum : Z80
    {

        // bit masks
        static int b4 = 16;
        static int b3 = 8;
        static int b2 = 4;
        static int b1 = 2;
        static int b0 = 1;

        const int nPixelsWide = 256;
        const int nPixelsHigh = 192;
        const int nCharsWide = 32;
        const int nCharsHigh = 24;

        /// <summary>
        /// Offsets of the attribute area relative to the start of screen memory; 0x1B00 - 0x1800 =
        /// 768 = 32 x 24 character cells.
        /// </summary>
        const int firstAttr = 0x1800;
        const int lastAttr = 0x1B00;

        private frmTV _frmTv;

        // these flags are used to switch attribute flashing on and off
        public bool m_flashInvert;

        // sound in
        private WaveInRecorder m_Recorder;
        private byte[] m_SoundInBuffer;
        private Int32 soundInBuffPosition;
        private bool soundInEnabled;
        private int soundInCurrentTPosition;
        // the recorder's callback thread and the emulation thread share the buffer and position
        private readonly object soundInLock = new object();

        public TapeDeck tapedeck;

        // track which block is the current one
        private int lastTapeBlock;

        // tape load trap
        public int[] TAPArray;
        private int TAPpos;
        private long m_lTapChecksum;
        public int ed_overRunInt;


		/// <summary>
		/// One int per screen byte: 256 x 192 / 8 = 6144 entries.
		/// </summary>
		public int[] m_zxScreenBuffer = new int[nPixelsWide * nPixelsHigh / 8];
		public int[] m_zxScreenOldBuffer = new int[nPixelsWide * nPixelsHigh / 8];

		/// <summary>
		/// Pixel bytes plus attribute bytes: 6144 + 768 = 6912 entries.
		/// </summary>
		private int[] m_last = new int[nPixelsWide * nPixelsHigh / 8 + nCharsWide * nCharsHigh];
		private int[] m_next = new int[nPixelsWide * nPixelsHigh / 8 + nCharsWide * nCharsHigh];

		private int[] m_zxAttrOldBuffer = new int[nCharsWide * nCharsHigh];

		/// <summary>
		/// One border colour per entry; Out clamps its position to 0..207, so the length must stay
		/// 208.
		/// </summary>
		public int[] m_zxBorderOld = new int[208];

		public bool bSoundEnabled = true;
		private WaveOutPlayer m_Player = new WaveOutPlayer();

		private Stopwatch stopWatch = new Stopwatch();

		public frmKeyboard keyboard;

		public bool borderChange;
		public int borderChanges;

        public Spectrum(frmTV instance) : base(3.5)
        {
            _frmTv = instance;
            zx_running = true;
        }

		~Spectrum()
		{
			Dispose();
		}

		public void init()
		{
			tapedeck = new TapeDeck(this);

			keyboard = new frmKeyboard(this, _frmTv);
            
			
            bSoundEnabled = cSharpSpectrum.Properties.Settings.Default.sound;
			
			// 224 T-states per scanline. The top and bottom limits are negative because T-states
			// count up towards 0 at the next interrupt.
			glTStatesPerLine = 224;
			// ZX48 uses 14336t
			// screen starts 14336t + 5t + 7t (VC,HC) approx and bottom right of screen at top+43007t 
			glTStatesAtTop = -tstatesPerInterrupt + 14336; // fudged
			glTStatesAtBottom = -tstatesPerInterrupt + 14336 + 43007;
			// Indexed by the negated T-state, from 0 up to tstatesPerInterrupt, so the size must
			// exceed the frame length.
			glContentionTableValue = new int[70930];
			SetupContentionTable();

			m_Player.InitializeWaveOut();

			stopWatch.Start();
		}

		public void Dispose()
		{
			m_Player.Dispose();
			GC.SuppressFinalize(this);
		}


		private void playsound() // to be called between frames
		{
			// fill rest of buffer with last value

			while (lWavePtr < m_Player.WAV_BUFFER_SIZE)
			{	waveoutbuffer[lWavePtr] = waveoutbuffer[lWavePtr - 1];
				lWavePtr++;
			}
			
			m_Player.Play(waveoutbuffer);
			lWavePtr = 0;
		}

		/// <summary>
		/// Builds the per-T-state delay table. For the first 128 T-states of each screen line the
		/// delays cycle through 6,5,4,3,2,1,0,0; for the rest of the line and outside the screen
		/// area the delay is 0.
		/// </summary>
		void SetupContentionTable()
		{
			int i, j;
			int[] contention = new int[8];

			j = 0;
			// Fills entries 0..6 with 6 down to 0; entry 7 keeps the array default of 0, which
			// completes the 8-step pattern.
			for (i = 6, j = 0; i >= 0; i--)
			{
				contention[j] = i;
				j++;
			}

			// i will be tstates wrt interrupt time = 0.
			for (i = -tstatesPerInterrupt, j = 0; i <= 0; i++)
			{
				// At the first screen T-state a whole line of entries is written at once; the loop
				// index then jumps ahead by a line so those entries are not overwritten with 0.
				if (i >= glTStatesAtTop + 1 && i <= (glTStatesAtBottom))
				{
					// we are within the "screen" area; 
					// do a line's worth of table entries

					for (int k = 0; k <= glTStatesPerLine; k++)
					{
						if (k < 128)
						{
							// The table is indexed by -(T-state), matching the
							// glContentionTable(-local_tstates, ...) calls elsewhere.
							glContentionTableValue[(-i) - k] = contention[j];
							j++;
							if (j > 7)
							{
								// cycle back through the contention values
								j = 0;
							}
						}
						else
						{
							// no contention;
							glContentionTableValue[(-i) - k] = 0;
						}
					}
					// Restart the pattern at 6 on every line, so each line starts with the same
					// delays.
					j = 0;
					// skip the remainder of the visible portion of the current line
					i = i + glTStatesPerLine - 1;
				}
				else
				{
					glContentionTableValue[-i] = 0;
				}

			}

		}

		private int ed_lastPCAddr;
		private int ed_lastTstates;

		private int ed_lastEarBit;
		private int ed_TimerReg;

		private int ed_loopLenT;
		private int ed_ChangeVal;
		private int ed_TimerVal;

		private int ed_lastIntCount;

		private int[] ed_lastRegVals = new int[7];

		private int ed_loopCount;

		public int speed_ms = 20;

		public string debug_string = "";
		private long time;

		public int m_bytesReadSoFar;
		public int m_bytesToReadTotal;



		
		/// <summary>
		/// A port with bit 0 clear is the ULA port, and it returns keyboard rows plus the ear bit.
		/// The tape accelerator runs here because tape loaders poll this port in tight loops.
		/// </summary>
		public override int In(int port)
		{
			
			if ((port & 0x0001) == 0x0000)
			{
				// Attempt to accelerate loading from Tape.
				if (cSharpSpectrum.Properties.Settings.Default.ed_Enabled)
				{
					if (tapedeck.TapeDeckLoaded)
					{

						if (ed_Detected == false)
						{
							// The detector and the accelerator take turns: once a loop is detected
							// the accelerator runs on later reads, and it clears ed_Detected again
							// when the loop no longer matches.
							ed_Detector(); // detect tape loading loops
						}
						else
						{
							ed_Accelerator();
						}
					}
				}


				// Keys are active low: a pressed key clears its bit. The high address byte selects
				// half-rows with zero bits, and when several are selected their rows are ANDed.
				// For example port 0xFEFE selects only Caps Shift to V.
				int result = 0xff;

				/* 		BIT
				b0 = Caps Shift, Z, X, C, V
				b1 = A, S, D, F, G
				b2 = Q, W, E, R, T
				b3 = 1, 2, 3, 4, 5
				b4 = 0, 9, 8, 7, 6
				b5 = P, O, I, U, Y
				b6 = Enter, L, K, J, H
				b7 = Space, Symbol Shift, M, N, B
				 */

				if ((port & 0x8000) == 0x0000)
				{
					result &= _B_SPC;
				}
				if ((port & 0x4000) == 0x0000)
				{
					result &= _H_ENT;
				}
				if ((port & 0x2000) == 0x0000)
				{
					result &= _Y_P;
				}
				if ((port & 0x1000) == 0x0000)
				{
					result &= _6_0;
				}
				if ((port & 0x0800) == 0x0000)
				{
					result &= _1_5;
				}
				if ((port & 0x0400) == 0x0000)
				{
					result &= _Q_T;
				}
				if ((port & 0x0200) == 0x0000)
				{
					result &= _A_G;
				}
				if ((port & 0x0100) == 0x0000)
				{
					result &= _CAPS_V;
				}

				// Bit 6 is replaced by the ear input. glEarBit is expected to be 0 or 0x40;
				// checkTape tests it against 0x40.
				result = result & ~0x40 | tapedeck.glEarBit;
				 

				// Adds the contention delay for the I/O cycle at the current T-state.
				local_tstates += glContentionTable(-local_tstates, 1);
				return result;
			}

			if ((port & 0x00ff) == 0x00ff)
			{
				// floating bus
				if (local_tstates >= glTStatesAtTop && local_tstates <= glTStatesAtBottom)
				{
					return 0x00;
				}

				return 0xff;
			}

			// 48K mode port 7ffe,etc

			if (local_tstates >= glTStatesAtTop && local_tstates <= glTStatesAtBottom)
			{
				return 0x00;
			}

			return 0x00;
		}

		/// <summary>
		/// Only the low byte is decoded. Bits 0-2 of the output byte set the border and bit 4
		/// drives the beeper.
		/// </summary>
		public override void Out(int port, int outByte, int tstates)
		{
			

			if ((port & 0xfe) == 0xfe)
			{

				int newBorder = outByte & 0x7;

				int tpos = 207 + (tstates / 336);
				tpos = tpos < 208 ? tpos : 207;
				tpos = tpos < 0 ? 0 : tpos;

				if (newBorder != z80_newBorder)
				{
					

					z80_newBorder = newBorder;
				}
				bleeperValue = ((outByte & 0x10) == 0x000 ? bBeepOff : bBeepOn);
				local_tstates += glContentionTable(-local_tstates, 1);
			}
		}

		/// <summary>
		/// Writes below 0x4000 are dropped so the ROM stays intact. Only addresses below 0x8000 add
		/// contention delay.
		/// </summary>
		public override void PokeB(int addr, int newByte)
		{
			if (addr < 0x4000)
			{
				// trying to write to rom, not allowed
				return;
			}

			// compare old with new value and assume that if the acctual value does not change
			// then probably no screen change was done to the memory.
			// this bit is a "cludge"

			if ( (mem[addr] == newByte) && ((addr & 0x8000 ) == 0))
			{
				// no change so it probably didn't need to be done
				// so do the contended memory and return;

				glContendedMemoryDelay += glContentionTable(-local_tstates, 1);
				return;
			}

			mem[addr] = newByte;

			if ((addr & 0x8000) == 0)
			{
				// address is within the contended memory
				glContendedMemoryDelay += glContentionTable(-local_tstates, 1);
			}
		}

		/// <summary>
		/// Little-endian: the low byte goes to addr and the high byte to addr + 1, which wraps from
		/// 0xFFFF to 0, and each write goes through the ROM and contention rules.
		/// </summary>
		public override void PokeW(int addr, int word)
		{
			PokeB(addr, word & 0xff);
			PokeB((addr + 1) & 0xffff, word >> 8);
		}

		/// <summary>
		/// Runs once per frame. It busy-waits until speed_ms has passed since the last frame, which
		/// sets the emulation speed, then hands the buffered beeper audio to the wave player.
		/// </summary>
		public override int Interrupt()
		{
			
			
			this.debug_string= " :per frame "+ (stopWatch.ElapsedMilliseconds - time)+ "ms ";
			
			// ed_overRunInt counts frames left without throttling. The accelerator sets it to 50,
			// so about 50 frames run at full speed after each accelerated loop. It is forced to 0
			// once the tape stops.
			ed_overRunInt = ed_overRunInt > 0 ? ed_overRunInt - 1 : 0;
			ed_overRunInt = tapedeck.TapeDeckPlaying == false ? 0 : ed_overRunInt;

			borderChanges = borderChangeCount;


			// Busy-wait rather than sleep, to keep frame timing fine-grained; it is skipped
			// entirely while ed_overRunInt is non-zero.
			do
			{
			} while (stopWatch.ElapsedMilliseconds - time < (speed_ms) && ed_overRunInt == 0);

			time = stopWatch.ElapsedMilliseconds;


			if (bSoundEnabled)
			{
				playsound();
			}
			else
			{
				// With sound off the buffer is still rewound so lWavePtr cannot run past the
				// buffer.
				lWavePtr = 0;
			}

			return (base.Interrupt());
		}

		public override void Reset()
		{
			base.Reset();

			// Sets border 7 with the beeper bit on, the same as the power-up port state this class
			// uses.
			Out(0xFE, 0xFF, 0);

			// All rows at 0xff means no key held.
			_B_SPC = 0xff;
			_H_ENT = 0xff;
			_Y_P = 0xff;
			_6_0 = 0xff;
			_1_5 = 0xff;
			_Q_T = 0xff;
			_A_G = 0xff;
			_CAPS_V = 0xff;
			intcounter = 0;
			opcounter = 0;
		}

		private int _B_SPC = 0xff;
		private int _H_ENT = 0xff;
		private int _Y_P =	0xff;
		private int _6_0 =	0xff;
		private int _1_5 =	0xff;
		private int _Q_T =	0xff;
		private int _A_G =	0xff;
		private int _CAPS_V=0xff;
		
		/// <summary>
		/// Each K method sets one key in the active-low matrix: down clears the key's bit and up
		/// sets it again.
		/// </summary>
		public void K1(bool down)
		{
			if (down == true)
			{
				_1_5 &= ~b0;
			}
			else
			{
				_1_5 |= b0;
			}
		}

		public void K2(bool down)
		{
			if (down == true)
			{
				_1_5 &= ~b1;
			}
			else
			{
				_1_5 |= b1;
			}
		}

		public void K3(bool down)
		{

			if (down == true)
			{
				_1_5 &= ~b2;
			}
			else
			{
				_1_5 |= b2;
			}
		}

		public void K4(bool down)
		{
			if (down == true)
			{
				_1_5 &= ~b3;
			}
			else
			{
				_1_5 |= b3;
			}
		}

		public void K5(bool down)
		{
			if (down == true)
			{
				_1_5 &= ~b4;
			}
			else
			{
				_1_5 |= b4;
			}
		}

		public void K6(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b4;
			}
			else
			{
				_6_0 |= b4;
			}
		}

		public void K7(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b3;
			}
			else
			{
				_6_0 |= b3;
			}
		}

		public void K8(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b2;
			}
			else
			{
				_6_0 |= b2;
			}
		}

		public void K9(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b1;
			}
			else
			{
				_6_0 |= b1;
			}
		}

		public void K0(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b0;
			}
			else
			{
				_6_0 |= b0;
			}
		}

		public void KQ(bool down)
		{
			if (down == true)
			{
				_Q_T &= ~b0;
			}
			else
			{
				_Q_T |= b0;
			}
		}

		public void KW(bool down)
		{
			if (down == true)
			{
				_Q_T &= ~b1;
			}
			else
			{
				_Q_T |= b1;
			}
		}

		public void KE(bool down)
		{
			if (down == true)
			{
				_Q_T &= ~b2;
			}
			else
			{
				_Q_T |= b2;
			}
		}

		public void KR(bool down)
		{
			if (down == true)
			{
				_Q_T &= ~b3;
			}
			else
			{
				_Q_T |= b3;
			}
		}

		public void KT(bool down)
		{
			if (down == true)
			{
				_Q_T &= ~b4;
			}
			else
			{
				_Q_T |= b4;
			}
		}

		public void KY(bool down)
		{
			if (down == true)
			{
				_Y_P &= ~b4;
			}
			else
			{
				_Y_P |= b4;
			}
		}
		public void KU(bool down)
		{
			if (down == true)
			{
				_Y_P &= ~b3;
			}
			else
			{
				_Y_P |= b3;
			}
		}
		public void KI(bool down)
		{
			if (down == true)
			{
				_Y_P &= ~b2;
			}
			else
			{
				_Y_P |= b2;
			}
		}
		public void KO(bool down)
		{
			if (down == true)
			{
				_Y_P &= ~b1;
			}
			else
			{
				_Y_P |= b1;
			}
		}
		public void KP(bool down)
		{
			if (down == true)
			{
				_Y_P &= ~b0;
			}
			else
			{
				_Y_P |= b0;
			}
		}

		public void KA(bool down)
		{
			if (down == true)
			{
				_A_G &= ~b0;
			}
			else
			{
				_A_G |= b0;
			}
		}
		public void KS(bool down)
		{
			if (down == true)
			{
				_A_G &= ~b1;
			}
			else
			{
				_A_G |= b1;
			}
		}
		public void KD(bool down)
		{
			if (down == true)
			{
				_A_G &= ~b2;
			}
			else
			{
				_A_G |= b2;
			}
		}
		public void KF(bool down)
		{
			if (down == true)
			{
				_A_G &= ~b3;
			}
			else
			{
				_A_G |= b3;
			}
		}
		public void KG(bool down)
		{
			if (down == true)
			{
				_A_G &= ~b4;
			}
			else
			{
				_A_G |= b4;
			}
		}

		public void KH(bool down)
		{
			if (down == true)
			{
				_H_ENT &= ~b4;
			}
			else
			{
				_H_ENT |= b4;
			}
		}
		public void KJ(bool down)
		{
			if (down == true)
			{
				_H_ENT &= ~b3;
			}
			else
			{
				_H_ENT |= b3;
			}
		}
		public void KK(bool down)
		{
			if (down == true)
			{
				_H_ENT &= ~b2;
			}
			else
			{
				_H_ENT |= b2;
			}
		}
		public void KL(bool down)
		{
			if (down == true)
			{
				_H_ENT &= ~b1;
			}
			else
			{
				_H_ENT |= b1;
			}
		}
		public void KENT(bool down)
		{
			if (down == true)
			{
				_H_ENT &= ~b0;
			}
			else
			{
				_H_ENT |= b0;
			}
		}

		public void KCAPS(bool down)
		{
			if (down == true)
			{
				_CAPS_V &= ~b0;
			}
			else
			{
				_CAPS_V |= b0;
			}
		}
		public void KZ(bool down)
		{
			if (down == true)
			{
				_CAPS_V &= ~b1;
			}
			else
			{
				_CAPS_V |= b1;
			}
		}
		public void KX(bool down)
		{
			if (down == true)
			{
				_CAPS_V &= ~b2;
			}
			else
			{
				_CAPS_V |= b2;
			}
		}
		public void KC(bool down)
		{
			if (down == true)
			{
				_CAPS_V &= ~b3;
			}
			else
			{
				_CAPS_V |= b3;
			}
		}
		public void KV(bool down)
		{
			if (down == true)
			{
				_CAPS_V &= ~b4;
			}
			else
			{
				_CAPS_V |= b4;
			}
		}

		public void KB(bool down)
		{
			if (down == true)
			{
				_B_SPC &= ~b4;
			}
			else
			{
				_B_SPC |= b4;
			}
		}
		public void KN(bool down)
		{
			if (down == true)
			{
				_B_SPC &= ~b3;
			}
			else
			{
				_B_SPC |= b3;
			}
		}

		public void KM(bool down)
		{
			if (down == true)
			{
				_B_SPC &= ~b2;
			}
			else
			{
				_B_SPC |= b2;
			}
		}

		public void KSYMB(bool down)
		{
			if (down == true)
			{
				_B_SPC &= ~b1;
			}
			else
			{
				_B_SPC |= b1;
			}
		}

		public void KSPC(bool down)
		{
			if (down == true)
			{
				_B_SPC &= ~b0;
			}
			else
			{
				_B_SPC |= b0;
			}
		}

		// Joystick Part

		public void Fire(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b0;
			}
			else
			{
				_6_0 |= b0;
			}
		}

		public void Up(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b3;
			}
			else
			{
				_6_0 |= b3;
			}
		}
		public void Down(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b4;
			}
			else
			{
				_6_0 |= b4;
			}
		}
		public void Left(bool down)
		{
			if (down == true)
			{
				_1_5 &= ~b4;
			}
			else
			{
				_1_5 |= b4;
			}
		}
		public void Right(bool down)
		{
			if (down == true)
			{
				_6_0 &= ~b2;
			}
			else
			{
				_6_0 |= b2;
			}
		}

		// Tape Part



		private void ed_Detector()
		{
			// A new frame only records the interrupt count; the T-state distance across an
			// interrupt would not be meaningful.
			if (ed_lastIntCount != z80_interruptCounter)
			{
				ed_lastIntCount = z80_interruptCounter;
			}
			else
			{
				// An ear edge means the loop has just ended; remember the level and wait for the
				// next pass.
				if (ed_lastEarBit != tapedeck.glEarBit)
				{
					ed_lastEarBit = tapedeck.glEarBit;
					return;
				}
				else
				{
					if (ed_lastPCAddr == _PC)
					{
						if (ed_AND32AND64)
						{
							int len = local_tstates-ed_lastTstates;
							if (len >= 0 && (len <= 96))
							{
								ed_loopLenT = len;
								int changedRegisters = 0;

								if (ed_lastRegVals[0] != _A)
								{
									ed_ChangeVal = _A - ed_lastRegVals[0];
									changedRegisters++;
									ed_TimerReg = 0;
								}
								ed_lastRegVals[0] = _A;

								if (ed_lastRegVals[1] != _B)
								{
									ed_ChangeVal = _B - ed_lastRegVals[1];
									changedRegisters++;
									ed_TimerReg = 1;
								}
								ed_lastRegVals[1] = _B;

								if (ed_lastRegVals[2] != _C)
								{
									ed_ChangeVal = _C - ed_lastRegVals[2];
									changedRegisters++;
									ed_TimerReg = 2;
								}
								ed_lastRegVals[2] = _C;

								if (ed_lastRegVals[3] != _DE >> 8)
								{
									ed_ChangeVal = (_DE >> 8) - ed_lastRegVals[3];
									changedRegisters++;
									ed_TimerReg = 3;
								}
								ed_lastRegVals[3] = _DE >> 8;

								if (ed_lastRegVals[4] != (_DE & 0xff))
								{
									ed_ChangeVal = (_DE & 0xff) - ed_lastRegVals[4];
									changedRegisters++;
									ed_TimerReg = 4;
								}
								ed_lastRegVals[4] = _DE & 0xff;

								if (ed_lastRegVals[5] != _HL >> 8)
								{
									ed_ChangeVal = (_HL >> 8) - ed_lastRegVals[5];
									changedRegisters++;
									ed_TimerReg = 5;
								}
								ed_lastRegVals[5] =  _HL >> 8;

								if (ed_lastRegVals[6] != (_HL & 0xff))
								{
									ed_ChangeVal = (_HL & 0xff) - ed_lastRegVals[6];
									changedRegisters++;
									ed_TimerReg = 6;
								}
								ed_lastRegVals[6] = _HL & 0xff;

								// Exactly one register must change. If two changed, ed_TimerReg
								// would point at the last one and the loop would not be a simple
								// counter.
								if (changedRegisters == 1)
								{
									if (ed_ChangeVal == -1 || ed_ChangeVal == 1)
									{
										ed_loopCount++;
										if (ed_loopCount > 7)
										{
											ed_Detected = true;

											// The tape is started on detection, so a loader can
											// trigger playback without the user pressing play.
											if (tapedeck.gbTZXLoaded)
											{
												tapedeck.gbTZXPlaying = true ;
											}
											else if (tapedeck.gWaveLoaded)
											{
												tapedeck.gWavePlaying = true;
											}
											tapedeck.TapeDeckPlaying = true;

											ed_lastEarBit = tapedeck.glEarBit;
											ed_AND32AND64 = false;
											ed_loopCount = 0;

											ed_Accelerator();
										}
										
										// A successful pass returns early so the PC, the loop
										// count and ed_AND32AND64 are kept for the next
										// comparison.
										ed_lastTstates = local_tstates;
										return;

									}
								}
								
							}
						}
					}
				}
			}
			ed_lastTstates = local_tstates;

			ed_AND32AND64 = false;
			ed_lastPCAddr = _PC;
			ed_loopCount = 0;
		}

		/// <summary>
		/// Runs the detected loop without executing it. The counter register is stepped by
		/// ed_ChangeVal, and the tape advances by one loop length per step, until an ear edge
		/// arrives or the counter leaves 3..254. For example, a counter at 10 with a change of +1
		/// is stepped at most 244 times, each step advancing the tape by ed_loopLenT T-states.
		/// </summary>
		private void ed_Accelerator()
		{
			// An edge since the last call means the loader must see it on real instructions first.
			if (ed_lastEarBit != tapedeck.glEarBit)
			{
				ed_lastEarBit = tapedeck.glEarBit;
				return;
			}

			// The first read at a new PC only records it; acceleration begins on the second read
			// at the same PC.
			if (ed_lastPCAddr != _PC)
			{
				ed_lastPCAddr = _PC;
			}
			else
			{
				ed_lastEarBit = tapedeck.glEarBit;
				ed_overRunInt = 50;

				switch (ed_TimerReg)
				{
					case 0:
						ed_TimerVal = _A;
						break;
					case 1:
						ed_TimerVal = _B;
						break;
					case 2:
						ed_TimerVal = _C;
						break;
					case 3: 
						ed_TimerVal = _DE >> 8;
						break;
					case 4:
						ed_TimerVal = _DE & 0xff;
						break;
					case 5:
						ed_TimerVal = _HL >> 8;
						break;
					case 6:
						ed_TimerVal = _HL & 0xff;
						break;
				}

				// The counter must be strictly inside the byte range; otherwise the loader is
				// about to time out or wrap, and the acceleration stops.
				if (ed_TimerVal >= 2 && ed_TimerVal <= 254)
				{
					ed_InLoop = true;
					while (ed_TimerVal > 2 && ed_TimerVal < 255)
					{
						// checkTape is the only thing that moves the tape here, so an edge can
						// only appear through this call.
						checkTape(ed_loopLenT); // does the tape deck still work-if this causes the tape to stop, than terminate the fastload.

						if (tapedeck.glEarBit != ed_lastEarBit)
						{
							ed_lastEarBit = tapedeck.glEarBit;
							ed_setReg();
							return;
						}
						ed_TimerVal += ed_ChangeVal;
					}
					ed_setReg();
					return;
				}
			}
			// Reached when the loop no longer matches; detection restarts on the next read.
			ed_Detected = false;

			
			
		}

		/// <summary>
		/// Writes the stepped counter back into the register it came from; for the register pairs
		/// only the matching byte is replaced.
		/// </summary>
		void ed_setReg()
		{
			switch (ed_TimerReg)
			{
				case 0:
					_A = ed_TimerVal;
					break;
				case 1:
					_B = ed_TimerVal;
					break;
				case 2:
					_C = ed_TimerVal;
					break;
				case 3:
					_DE = (ed_TimerVal << 8) | _DE & 0xff;
					break;
				case 4:
					_DE = (_DE & 0xff00) | ed_TimerVal;
					break;
				case 5:
					_HL = (ed_TimerVal << 8) | _HL & 0xff;
					break;
				case 6:
					_HL = (_HL & 0xff00) | ed_TimerVal;
					break;
			}
		}

		public void soundInStart()
		{
			// 44.1 kHz, 8-bit mono. The samples are unsigned, so silence sits near 128.
			WaveFormat pcmWf = new WaveFormat(44100, 8, 1);
			m_Recorder = new WaveInRecorder(0, pcmWf,44100, (3), new BufferDoneEventHandler(soundInDataArrived));
			soundInEnabled = true;
		}

		/// <summary>
		/// Runs on the recorder's callback. The buffer only grows, and each block restarts reading
		/// at position 0, under soundInLock.
		/// </summary>
		private void soundInDataArrived(IntPtr data, int size)
		{
			lock (soundInLock)
			{
				if (m_SoundInBuffer == null || m_SoundInBuffer.Length < size)
					m_SoundInBuffer = new byte[size];

				// copy data
				Marshal.Copy(data, m_SoundInBuffer, 0, size);
				soundInBuffPosition = 0;
			}

			// we don't waste CPU on processing data, but store it for later use
		}

		public void soundInStop()
		{
			soundInEnabled = false;
			if (m_Recorder != null)
			{
				try 
				{
					m_Recorder.Dispose(); 
				}
				finally
				{
					m_Recorder = null;
				}
			}
		}



		/// <summary>
		/// Advances one microphone sample per 77 emulated T-states and turns the sample into the
		/// ear level. Samples above 128 count as high.
		/// </summary>
		public override void checkSoundIn(int tapeTstates)
		{
			if (soundInEnabled && m_SoundInBuffer != null)
			{
				lock (soundInLock)
				{
					soundInCurrentTPosition += tapeTstates;
					if ((soundInCurrentTPosition) >= 77)
					{
						soundInBuffPosition++;
						if (soundInBuffPosition >= m_SoundInBuffer.Length)
						{
							soundInBuffPosition = m_SoundInBuffer.Length - 1;
						}
						soundInCurrentTPosition = soundInCurrentTPosition - 77;
					}
				
					try
					{
						tapedeck.glEarBit = m_SoundInBuffer[soundInBuffPosition] > 128 ? 0x40 : 0;
					}
					catch { }
				}
				if (tapedeck.glEarBit == 0x40)
				{
					lEarVal = 15;
				}
				else
				{
					lEarVal = 0;
				}
			}
		}

		

		public override void startTape()
		{
			
			// A TAP file loaded directly bypasses tape playback; the ROM load routine is served
			// straight from TAPArray.
			if (TAPArray != null)
			{
				// This is a .tap loaded using the fastload system
				HOOK_LDBYTES();
			}
			else
			{
				if (tapedeck.gbTZXLoaded && !tapedeck.gbTZXPlaying)
				{
					// a tzx and not playing so strart playing
					tapedeck.StartTZXTape();
				}
				else if (tapedeck.gWaveLoaded && !tapedeck.gWavePlaying)
				{
					// start the wave playing if one is loaded
					tapedeck.gWavePlaying = true;
				}
			}
		}

		/// <summary>
		/// Reads n bytes into a from offset off and widens them to ints in 0..255. If the stream
		/// ends early, the remaining entries become 0 and n is still returned.
		/// </summary>
		private int ReadBytes(System.IO.BinaryReader _is, int[] a, int off, int n)
		{
			try
			{
				Byte[] inStream = new byte[n];

				int bytesLeft = n;
				while(bytesLeft > 0)
				{
					int bytesRead = _is.Read(inStream, n - bytesLeft, bytesLeft);
					if (bytesRead <= 0)
					{
						break;
					}
					bytesLeft -= bytesRead;
				}
				for (int i = 0; i < n; i++)
				{
					a[i + off] = inStream[i];
				}
				return n;
			}
			catch (System.Exception e)
			{
				
				throw e;
			}
		}

		

		public override void checkTape(int tapeTstates)
		{
			if (tapedeck.gbTZXPlaying)
			{
				tapedeck.UpdateTZXState(tapeTstates);
				lastTapeBlock = tapedeck.TZXCurBlock;
			}
			else if (tapedeck.gWavePlaying)
			{
				tapedeck.updateWaveState(tapeTstates);
			}
			// Any ear value other than exactly 0x40 gives level 0.
			if (tapedeck.glEarBit == 0x040) // bit 6
			{
				lEarVal = 15;
			}
			else
			{
				lEarVal = 0;
			}
		}

		public override void Hook_SAVEStream() { }
	

		public void LoadROMBinaryFile(string filename)
		{
			FileStream _is = File.OpenRead(filename);
			BinaryReader _br = new BinaryReader(_is);
		
			// At most mem.Length bytes are read, so a longer ROM image is cut off.
			ReadBytes(_br, mem, 0, (int)Math.Min(_is.Length, mem.Length));
			
			_br.Close();
			_is.Close();
		}



		private void LoadROM(BinaryReader _is)
		{
			ReadBytes(_is, mem, 0, 0x4000);
		}

		public void LoadEmbeddedROM(string filename)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();

			using (System.IO.Stream romStream = assembly.GetManifestResourceStream(filename))
			{
				using (System.IO.BinaryReader _is = new BinaryReader(romStream))
				{
					LoadROM(_is);   //<--The method above
				}
			}
		}

		/// <summary>
		/// The SNA layout is a 27-byte header followed by the 48K of RAM from 0x4000. The alternate
		/// registers come first and are swapped into place with exx and ex af,af'. PC is not in the
		/// header; poppc takes it from the stack.
		/// </summary>
		public void LoadSNABinaryFile(string filename)
		{
			BinaryReader f = new BinaryReader(File.OpenRead(filename));
			int[] buffer = new int[0x1b];
			ReadBytes(f, buffer, 0, 0x1b);
			ReadBytes(f, mem, 0x4000, 0xc000);
			f.Close();

			I(buffer[0]);
			HL(buffer[1] | buffer[2] << 8);
			DE(buffer[3] | buffer[4] << 8);
			BC(buffer[5] | buffer[6] << 8);
			AF(buffer[7] | buffer[8] << 8);
			exx();
			ex_af_af();
			HL(buffer[9] | buffer[10] << 8);
			DE(buffer[11] | buffer[12] << 8);
			BC(buffer[13] | buffer[14] << 8);
			IY(buffer[15] | buffer[16] << 8);
			IX(buffer[17] | buffer[18] << 8);
			// Header byte 19, bit 2, holds IFF2; IFF1 is copied from it below.
			if ((buffer[19] & 0x04) != 0)
			{
				IFF2(true);
			}
			else
			{
				IFF2(false);
			}
			R(buffer[20]);
			AF(buffer[21] | buffer[22] << 8);
			SP(buffer[23] | buffer[24] << 8);
			switch (buffer[25])
			{
				case 0:
					IM(0);
					break;
				case 1:
					IM(1);
					break;
				default:
					IM(2);
					break;
			}
			// Byte 26 is the border colour. Out also sets the beeper from bit 4.
			Out(0xfe, buffer[26], 0);

			IFF1(_IFF2);
			REFRESH(2);
			poppc();
		}

		/// <summary>
		/// Writes the same 27-byte header plus 48K. PC is pushed onto the stack first, because SNA
		/// stores it there, and popped again after writing. zx_running is cleared for the duration,
		/// once the file is open.
		/// </summary>
		public void SaveSNABinaryFile(string filename)
		{
			BinaryWriter o = new BinaryWriter(File.OpenWrite(filename));
			zx_running = false;

			pushpc();

			o.BaseStream.WriteByte((byte)I());

			// Swap to the alternate set, write it, then swap back so the live registers end
			// unchanged.
			exx();
			ex_af_af();
			o.BaseStream.WriteByte((byte)(HL() & 0xff));
			o.BaseStream.WriteByte((byte)(HL() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(DE() & 0xff));
			o.BaseStream.WriteByte((byte)(DE() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(BC() & 0xff));
			o.BaseStream.WriteByte((byte)(BC() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(AF() & 0xff));
			o.BaseStream.WriteByte((byte)(AF() >> 8 & 0xff));
			exx();
			ex_af_af();

			o.BaseStream.WriteByte((byte)(HL() & 0xff));
			o.BaseStream.WriteByte((byte)(HL() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(DE() & 0xff));
			o.BaseStream.WriteByte((byte)(DE() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(BC() & 0xff));
			o.BaseStream.WriteByte((byte)(BC() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(IY() & 0xff));
			o.BaseStream.WriteByte((byte)(IY() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(IX() & 0xff));
			o.BaseStream.WriteByte((byte)(IX() >> 8 & 0xff));

			// IFF1 goes into bit 2 of byte 19, the bit the loaders read back as IFF2.
			if (IFF1())
			{
				o.BaseStream.WriteByte((byte)4);
			}
			else
			{
				o.BaseStream.WriteByte((byte)0);
			}
			o.BaseStream.WriteByte((byte)R());
			o.BaseStream.WriteByte((byte)F());
			o.BaseStream.WriteByte((byte)A());

			o.BaseStream.WriteByte((byte)(SP() & 0xff));
			o.BaseStream.WriteByte((byte)(SP() >> 8 & 0xff));
			o.BaseStream.WriteByte((byte)(IM()));
			o.BaseStream.WriteByte((byte)(z80_newBorder));
			for (int i = 0x4000; i <= 0xffff; i++)
			{
				o.BaseStream.WriteByte((byte)mem[i]);
			}
			o.Close();
			poppc();
			zx_running = true;
		}

		/// <summary>
		/// Same layout and order as LoadSNABinaryFile, read from an embedded resource.
		/// </summary>
		public void LoadSNABinaryEmbedded(string filename)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			int[] buffer = new int[0x1b];
			Stream strm = assembly.GetManifestResourceStream(filename);
			BinaryReader f = new BinaryReader(strm);
			
			ReadBytes(f, buffer, 0, 0x1b);
			ReadBytes(f, mem, 0x4000, 0xc000);
			f.Close();
			strm.Close();
			strm.Dispose();

			I(buffer[0]);
			HL(buffer[1] | buffer[2] << 8);
			DE(buffer[3] | buffer[4] << 8);
			BC(buffer[5] | buffer[6] << 8);
			AF(buffer[7] | buffer[8] << 8);
			exx();
			ex_af_af();
			HL(buffer[9] | buffer[10] << 8);
			DE(buffer[11] | buffer[12] << 8);
			BC(buffer[13] | buffer[14] << 8);
			IY(buffer[15] | buffer[16] << 8);
			IX(buffer[17] | buffer[18] << 8);
			if ((buffer[19] & 0x04) != 0)
			{
				IFF2(true);
			}
			else
			{
				IFF2(false);
			}
			R(buffer[20]);
			AF(buffer[21] | buffer[22] << 8);
			SP(buffer[23] | buffer[24] << 8);
			switch (buffer[25])
			{
				case 0:
					IM(0);
					break;
				case 1:
					IM(1);
					break;
				default:
					IM(2);
					break;
			}
			Out(0xfe, buffer[26], 0);

			IFF1(_IFF2);
			REFRESH(2);
			poppc();

			
		}

		public void LoadZ80BinaryFile(string filename)
		{

			FileStream _is = File.OpenRead(filename);
			BinaryReader _br = new BinaryReader(_is);

			try
			{
				LoadZ80(_br, (int)_is.Length);
			}
			finally
			{
				_br.Close();
				_is.Close();
			}
		}

		/// <summary>
		/// Reads the 30-byte header of a .z80 snapshot. A PC of 0 means an extended header follows;
		/// otherwise 48K of RAM follows, either raw or compressed.
		/// </summary>
		private void LoadZ80(BinaryReader _is, int bytesLeft)
		{
			int[] buffer = new int[30];

			bool bz80Compressed = false;

			bytesLeft -= ReadBytes(_is, buffer, 0, 30);
			if (bytesLeft < 0)
			{
				bytesLeft = 0;
			}

			// Accumulator and Flag register
			A(buffer[0]);
			F(buffer[1]);

			// register pair BC
			C(buffer[2]);
			B(buffer[3]);

			// register pair HL
			L(buffer[4]);
			H(buffer[5]);

			// Program Counter
			PC(buffer[6] | buffer[7] << 8);

			// Stack Pointer
			SP(buffer[8] | buffer[9] << 8);

			// Interrupt Register
			I(buffer[10]);

			// Memory Register Refresh
			R(buffer[11]);

			// bit 7 bit 0
			//      1r01esss In this byte,'r' is the high bit of register R,
			//       
			//      e is not emulated
			//
			// sss is border color ,s is a bit.
			//

			int _b12 = buffer[12];
			// A value of 0xFF in byte 12 is treated as 1.
			if (_b12 == 0xff)
			{
				_b12 = 0x01;
			}

			Out(0xfe, (_b12 >> 1) & 0x07, 0);
			if ((_b12 & 0x01) != 0)
			{
				R(R() | 0x080);
			}
			// Bit 5 of byte 12 marks the RAM block as compressed.
			bz80Compressed = (_b12 & 0x20) != 0;

			// register pair DE
			E(buffer[13]);
			D(buffer[14]);

			// Bytes 15-22 are the alternate registers. Swapping before and after stores them in
			// the shadow set.
			ex_af_af();
			exx();

			// register pair BC
			C(buffer[15]);
			B(buffer[16]);

			// register pair DE
			E(buffer[17]);
			D(buffer[18]);

			// register pair HL
			L(buffer[19]);
			H(buffer[20]);

			// Accumulator and Flag register
			A(buffer[21]);
			F(buffer[22]);

			ex_af_af();
			exx();

			// Index register IY
			IY(buffer[23] | buffer[24] << 8);

			// Index register IX
			IX(buffer[25] | buffer[26] << 8);

			// Interrupt flip flops IFF1 and IFF2 ( non-zero byte if true )

			IFF1(buffer[27] != 0);
			IFF2(buffer[28] != 0);

			// --- lower 2 bits of this: Interrupt mode (0,1,2)
			// --- upper 6 bits not applicable to ZX Spectrum

			switch (buffer[29] & 0x03)
			{
				case 0:
					IM(0);
					break;
				case 1:
					IM(1);
					break;
				default:
					IM(2);
					break;
			}

			if (PC() == 0)
			{	// Program Counter = 0, is 2.01+ format .Z80 snap'
				ReadZ80V2orV3Snap(_is, bytesLeft);
			}
			else
			{

				if (bz80Compressed == true)
				{
					// Compressed RAM uses ED ED n b, meaning n copies of b; every other byte is
					// literal. For example ED ED 05 00 writes five zero bytes. Writing stops at
					// 0xFFFF or at the end of the data.
					int[] bzxData = new int[bytesLeft];
					int addr = 0x4000;

					int dataLength = ReadBytes(_is, bzxData, 0, bytesLeft);

					int i = 0;

					int dataitem;
					while (addr < 0x10000 && i < dataLength)
					{
						dataitem = bzxData[i++];
						if (dataitem != 0xed || i >= dataLength)
						{
							// "normal" byte
							// store and increment dest pointer
							PokeB(addr++, dataitem);
							continue;
						}
						dataitem = bzxData[i++];
						if (dataitem != 0xed)
						{
							// not 2-byte sequence, store first byte of sequence
							// first half of compressed bytes sequence byte-pair
							PokeB(addr++, 0xED);
							// need to test the second byte
							--i; // needed for the unpacking to make sense
							continue;
						}
						// An ED ED without both its count and value bytes ends decoding.
						if (i + 1 >= dataLength)
						{
							break;
						}
						int count = bzxData[i++];  // no. of occurences
						dataitem = bzxData[i++]; // other half of compressed bytes sequence byte-pair 
						while (count-- != 0 && addr < 0x10000)
						{ PokeB(addr++, dataitem); }
					}
				}
				else
				{	// just load it into memory as is..
					ReadBytes(_is, mem, 0x4000, 0xC000);
				}
			}
		}


		/// <summary>
		/// Reads the v2/v3 extended header, then the memory pages. Byte 0 of xBuffer is the header
		/// length and bytes 2-3 are the real PC. headLeft tracks header bytes consumed; page data
		/// starts at offset length + 2, past the length word itself.
		/// </summary>
		private void ReadZ80V2orV3Snap(BinaryReader _is, int bytesLeft)
		{
			int headLeft = 0;
			bool bZXSpectrum = false;
			string sError = "";


			int[] xBuffer = new int[bytesLeft];
			ReadBytes(_is, xBuffer, 0, bytesLeft);

			if (xBuffer.Length < 5)
			{
				throw new Exception("Z80: header truncated");
			}

			//  Length of additional header block (23,+128K, 54, +HDS)
			int _length = xBuffer[0];

			//  PC in .z80 format
			if (headLeft < _length)
			{
				PC(xBuffer[2] | xBuffer[3] << 8);
				headLeft += 2;
			}

			if (headLeft < _length)
			{
				switch (xBuffer[4])
				{	/*
					0 - ZX Spectrum 48K
					1 - ZX Spectrum 48K + Interface 1
					2 - SamRam encoded ZX Spectrum 48K + SamRAM pages located on ram pages 0-2 (v. 3.0+)
					3 - ZX Spectrum 128K, +2, +2A, +3 OR
                        ZX Spectrum 48K + M.G.T (v. 2.01), not both.
					4 - ZX Spectrum 128K, +2, +2A, +3 + Interface1 OR
						ZX Spectrum 128K (v. 3.0+)
					5 - ZX Spectrum 128K, +2, +2A, +3 + Interface1 (v.2.01 + )
					6 - ZX Spectrum 128K, +2, +2A, +3 + M.G.T (v. 2.01 + )
					7 - ZX Spectrum +3,+3A (v. 3.0+)
					14 - TC-2048 (v. 3.0+)
					*/

					case 0:
						bZXSpectrum = true;
						break;
					case 1:
						bZXSpectrum = false;
						sError = "48K spectrum + Interface 1";
						break;
					case 2:
						bZXSpectrum = false;
						sError = "SamRom";
						break;
					case 3:
						if (_length == 23)
						{
							bZXSpectrum = false;
							sError = "128K Spectrum";
						}
						else
						{
							bZXSpectrum = false;
							sError = "48K spectrum + M.G.T";
						}
						break;
					case 4: // ( EXPERIMENTAL, MIGHT FAIL ! )
						if (_length == 23)
						{ 
							bZXSpectrum = false;
							sError = "128K spectrum + Interface 1";
						}
						else
						{
							bZXSpectrum = false;
							sError = "128K spectrum";
						}
						break;
					case 5:
						bZXSpectrum = false;
						sError = "128K spectrum + Interface 1";
						break;
					case 6:
						bZXSpectrum = false;
						sError = "128K spectrum + M.G.T";
						break;
					case 7:
						bZXSpectrum = false;
						sError = "ZX Spectrum +3";
						break;
					case 14:
						bZXSpectrum = false;
						sError = "TC2048";
						break;
					default:
						bZXSpectrum = false;
						sError = "Hardware Unknown";
						break;

				}
				// Other hardware is reported but loading still continues.
				if (bZXSpectrum == false)
				{
					System.Windows.Forms.MessageBox.Show("currently unsupported hardware ( " + sError + " ) on this snapshot.");
				}

				headLeft++;
			}
			if (headLeft < _length)
			{
				/* Bit 4(54 Bytes total +HDS): 1 indicates issue 2 emulation. Auto-selects issue 2 when bit is 1 */
				headLeft++;
			}
			if (headLeft < _length)
			{
				/* Bit 5(54 Bytes total +HDS) : 1 if double interrupt frequency (eg. +2A). Auto-selects Issue 2 when bit is 1 */
				headLeft++;
			}
			if (headLeft < _length)
			{
				// Bits 0-1(54 Bytes total +HDS): Video Synchronisation[56720 - x] mod 3 + 1
				headLeft++;
			}
			if (headLeft < _length)
			{
				// Bits 2-3(54 Bytes total +HDS): 0 = Cursor/Protek/AGF, 1 = Kempston, 2 = Sinclair 2, 3 = Sinclair 1
				headLeft++;
			}
			if (headLeft < _length)
			{
				headLeft += 16;
			}
			// Version 3 headers run on past the fields above, so the pages start at the header's
			// length plus its length word whatever was read.
			headLeft = _length + 2;

// continue reading snapshot pages

			while (headLeft < xBuffer.Length)
			{
				headLeft = LoadZ80Page(xBuffer, headLeft);
			}
			
		}

		/// <summary>
		/// Decodes one page block: a 2-byte little-endian compressed length, a page number, then
		/// data in the same ED ED n b encoding. Only the 48K pages 4, 5 and 8 are accepted. Returns
		/// the index just past the block.
		/// </summary>
		private int LoadZ80Page( int[] data, int i)
		{
			if (i + 2 >= data.Length)
			{
				throw new Exception("Z80 (page): truncated");
			}
			int compressedLength = data[ i++ ];
			compressedLength |= data[ i++ ] << 8;

			int mempage = data[i++ ];
			int addr = -1;

			switch (mempage)
			{
				case 4:
					addr = 0x08000;
					break;						// 48K ram 8
				case 5:
					addr = 0x0c000;
					break;						// 48K ram 12
				case 8:
					addr = 0x04000;
					break;						// 48K ram 4
				default:
					throw new Exception("Z80 (page): out of range " + mempage);
			}

			int j = 0;
			while (j < compressedLength)
			{
				if (i >= data.Length)
				{
					throw new Exception("Z80 (page): truncated");
				}
				if (addr > 0xffff)
				{
					throw new System.Exception("Z80 (page): overrun");
				}
				int dataitem = data[ i++ ];
				j++;
				if (dataitem != 0xED)
				{	// value as is
					// Writing the complement first means the second write always differs from
					// memory, so it takes PokeB's storing path.
					PokeB(addr, ~dataitem);
					PokeB(addr, dataitem);
					addr++;
				}
				else
				{
					if (i >= data.Length)
					{
						throw new Exception("Z80 (page): truncated");
					}
					dataitem = data[ i++ ];
					j++;
					if (dataitem != 0xED)
					{	// first byte pair in compressed sequence of 2
						PokeB(addr, 0);
						PokeB(addr, 0xED);
						addr++;
						--i;
						j--;
					}
					else
					{
						if (i + 1 >= data.Length)
						{
							throw new Exception("Z80 (page): truncated");
						}
						int count = data[ i++ ];
						j++;
						dataitem = data[ i++ ];
						j++;
						while (count-- > 0)
						{
							if (addr > 0xffff)
							{
								throw new System.Exception("Z80 (page): overrun");
							}
							PokeB(addr, ~dataitem);
							PokeB(addr, dataitem);
							addr++;
						}
					}
				}
			}
			// A page must end exactly on a 16K boundary; any other end means the decoded length
			// was wrong.
			if ((addr & 0x03fff) != 0)
			{
				throw new System.Exception("Z80 (page): overrun");
			}
			return i;
		}

		/// <summary>
		/// Serves the ROM tape load routine from TAPArray. On entry A' holds the expected flag
		/// byte, IX the destination and DE the length. On success bit 6 of F' is set; on failure
		/// bits 0 and 6 are cleared, along with the upper byte. Execution then resumes at ROM
		/// address 0x05E2. A failed data block rewinds the tape; a failed header (flag 0) does not,
		/// so the ROM's search for a named header goes on to the next block.
		/// </summary>
		public void HOOK_LDBYTES()
		{
			if (LoadTAP(_AF_ / 256, _IX, _DE))
			{
				_AF_ |= 0x40;
			}
			else
			{
				if (_AF_ >= 0x100) { TAPpos = 0; }
				_AF_ &= 0xBE;
			}
			ex_af_af();
			PC(0x05e2);
		}


		public void LoadTAPBinaryFile(string filename)
		{
			
			tapedeck.StopTZXTape();
			FileStream _is = File.OpenRead(filename);
			BinaryReader _br = new BinaryReader(_is);
			
			TAPArray = new int[_is.Length];
			TAPpos = 0;

			ReadBytes(_br, TAPArray, 0, (int)_is.Length);
			
			
			_br.Close();
			_is.Close();
		}

		public void CloseTAPFile()
		{
			// With TAPArray null, startTape falls through to TZX or wave playback.
			TAPArray = null; // This will force the instrcuctions to go to the tape drivers instead.
		}


		//
		// LoadTAP.  This emulates the SPECCY Rom instructions to transfer the blocks of 		
		// instructions and data from tape to memory during a LOAD "" instruction.  It works
		// in conjunction with the Snapshot > Load Tape function.
		// Essentially is tests the byte against what the Speccy Rom was expecting (the flag
		// byte) and whether the block ID matched that expected by the BASIC program.  
		// If these 2 tests were satisfied it then transfers a number of bytes (in the 
		// PARAMeters of the LD_BYTES call) to a memory location.
		public bool LoadTAP(int lID, int lStart, int lLength)
		{
			//
			// firstly, timing essentials don't exist during LD_BYTES the interupt
			// is disbaled.  But down't take my word for it, go check it's in the
			// Speccy Rom source.
			//

			bool bGood = false;
			int lFlag = 0;
			int lLen = 0;
			int lCheck = 0;

			// start again from the beginning when the tap position
			// has run past the end of the tape

			if (TAPpos >= TAPArray.Length - 1) { TAPpos = 0; }	

			if (TAPpos + 2 >= TAPArray.Length)
			{
				return false;
			}

			// The TAP block length is little-endian and counts the flag and checksum bytes, hence
			// the -2. For example, bytes 13 00 give 19 - 2 = 17 data bytes.
			lLen = TAPArray[TAPpos + 1] * 256 + TAPArray[TAPpos] - 2;
			TAPpos += 2;


			lFlag = TAPArray[TAPpos];
			TAPpos += 1;

			// The checksum is the XOR of the flag and every data byte, and must equal the byte
			// that follows the data.
			m_lTapChecksum = lFlag;

			if (lFlag == lID)
			{
				if (lLen < 0 || TAPpos + lLen >= TAPArray.Length)
				{
					return false;
				}
				// Copies the requested bytes, wrapping the address at 64K. Any extra bytes in the
				// block are still XORed into the checksum so it can be checked.
				if (lLength <= lLen)
				{
					for (int i = 0; i <= lLength - 1; i++)
					{
						mem[(lStart + i) & 0xffff] = TAPArray[TAPpos];
						m_lTapChecksum ^= TAPArray[TAPpos];
						TAPpos += 1;
					}
					if (lLength < lLen)
					{
						// Uh-oh.  This should never be reached under normal Speccy games.
						for (int i = 1; i <= lLen - lLength; i++)
						{
							m_lTapChecksum ^= TAPArray[TAPpos];
							TAPpos += 1;
						}
					}

					lCheck = TAPArray[TAPpos];
					TAPpos += 1;


					// IX ends just past the loaded data and DE at 0, as after a complete load.
					_IX = (_IX + lLength) & 0xffff;
					_DE = 0;


					if (m_lTapChecksum == lCheck)
					{
						bGood = true;
					}
					else
					{
						bGood = false;
					}

				}
				else
				{
					// A block shorter than requested is loaded as far as it goes and always fails,
					// with DE holding the shortfall.
					for (int i = 0; i <= lLen - 1; i++)
					{
						mem[(lStart + i) & 0xffff] = TAPArray[TAPpos];
						m_lTapChecksum ^= TAPArray[TAPpos];
						TAPpos += 1;
					}
					TAPpos += 1;    // the checksum
					_IX = (_IX + lLen) & 0xffff;
					_DE -= lLen;

					bGood = false;
				}
			}
			else
			{
				// A flag mismatch skips the block and its checksum so the next call tries the
				// following one.
				TAPpos += lLen + 1;
				bGood = false;
			}
			return bGood;
		}
		 
    }
}
