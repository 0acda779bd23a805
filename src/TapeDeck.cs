/*
 * Turns a loaded tape image into ear-bit levels over emulated time. A load call parses the file in
 * one of two ways: a TZX file becomes a list of pulse lengths plus the index where each block
 * starts, and a WAV file becomes one byte per sample. The machine then calls UpdateTZXState or
 * updateWaveState with the T-states just run and reads glEarBit back. Loading one kind unloads the
 * other, so only one tape is held at a time. Start and stop only toggle the playing flags and keep
 * the position, so a stopped tape resumes where it paused.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace cSharpSpectrum
{
    /// <summary>
    /// Plays .tzx and .wav tapes into the ear bit. A TZX file is turned into a list of pulses when
    /// it is loaded: a positive entry is a pulse that flips the ear bit at its end, a negative one
    /// a pause that then leaves the level low, and 0 stops the tape. A WAV file is played sample by
    /// sample at 3.5 MHz.
    /// </summary>
    public class TapeDeck
    {
        /// <summary>
        /// Converts milliseconds and WAV sample rates into T-states; one millisecond is 3500
        /// T-states.
        /// </summary>
        const int nTStatesPerSecond = 3500000;

        private Spectrum m_spectrum;

        // 0 or 0x40
        public int glEarBit;

        public bool gbTZXLoaded;
        public bool gbTZXPlaying;
        /// <summary>
        /// Index into m_BlockStarts of the block that holds the current pulse; UpdateTZXState keeps
        /// it in step with m_PulsePos.
        /// </summary>
        public int TZXCurBlock;

        /// <summary>
        /// Filled once by LoadTZXFile and only read during playback; every length is in T-states.
        /// </summary>
        private List<int> m_Pulses = new List<int>();
        // the pulse at which each block starts
        private List<int> m_BlockStarts = new List<int>();
        /// <summary>
        /// m_PulsePos is the pulse being played, and m_PulseTStates is how many T-states have
        /// passed inside it, including any excess carried over from the pulse before.
        /// </summary>
        private int m_PulsePos;
        private int m_PulseTStates;

        public bool gWaveLoaded;
        public bool gWavePlaying;
        /// <summary>
        /// One byte per audio frame, on the 8-bit unsigned scale where 128 is the middle.
        /// </summary>
        private byte[] m_WaveSamples;
        private int m_WaveRate;
        /// <summary>
        /// T-states since the wave started; updateWaveState derives the sample index from this
        /// count rather than stepping an index.
        /// </summary>
        private long m_WaveTStates;

        public TapeDeck(Spectrum instance)
        {
            m_spectrum = instance;
        }

        public bool TapeDeckLoaded
        {
            get { return gbTZXLoaded || gWaveLoaded; }
        }

        public bool TapeDeckPlaying
        {
            get { return gbTZXPlaying || gWavePlaying; }
            set
            {
                if (value)
                {
                    // StartTZXTape starts whichever kind of tape is loaded, and StopTZXTape clears
                    // both playing flags.
                    StartTZXTape();
                }
                else
                {
                    StopTZXTape();
                }
            }
        }

        /// <summary>Starts the loaded tape; a tape that has run to its end starts again.</summary>
        public void StartTZXTape()
        {
            if (gbTZXLoaded)
            {
                // Rewinds only when the position is past the last pulse. After a 0 stop entry the
                // position already sits just beyond it, so playback carries on with the next
                // block.
                if (m_PulsePos >= m_Pulses.Count)
                {
                    m_PulsePos = 0;
                    m_PulseTStates = 0;
                }
                gbTZXPlaying = true;
            }
            else if (gWaveLoaded)
            {
                gWavePlaying = true;
            }
        }

        public void StopTZXTape()
        {
            gbTZXPlaying = false;
            gWavePlaying = false;
        }

        /// <summary>Stops and takes out the tape.</summary>
        public void Unload()
        {
            StopTZXTape();
            gbTZXLoaded = false;
            gWaveLoaded = false;
            m_Pulses.Clear();
            m_BlockStarts.Clear();
            m_WaveSamples = null;
            // Leaves the ear input low once no tape is present.
            glEarBit = 0;
        }

        #region TZX
        public void LoadTZXFile(string filename)
        {
            byte[] d = File.ReadAllBytes(filename);
            // The first 10 bytes are a header, and its first 7 must spell the signature. The check
            // comes before Unload, so a rejected file leaves the current tape in place.
            if (d.Length < 10 || System.Text.Encoding.ASCII.GetString(d, 0, 7) != "ZXTape!")
            {
                throw new Exception("TZX: not a TZX file");
            }
            Unload();

            // Before i++ the index points at a block's ID byte, and after it at the block body.
            // Each case moves i past that body.
            int i = 10;
            while (i < d.Length)
            {
                // Recorded before the ID is read, so every block gets an entry, even one that adds
                // no pulses. Such a block shares its start index with the block that follows it.
                m_BlockStarts.Add(m_Pulses.Count);
                int id = d[i++];
                switch (id)
                {
                    case 0x10:
                        {
                            // The body holds the pause word at i, the data length at i+2, and the
                            // data from i+4. The first data byte is the flag, and a flag below 128
                            // selects the longer pilot count.
                            int len = word(d, i + 2);
                            int flag = i + 4 < d.Length ? d[i + 4] : 0;
                            AddData(d, i + 4, len, 2168, flag < 128 ? 8063 : 3223, 667, 735, 855, 1710, 8, word(d, i));
                            i += 4 + len;
                            break;
                        }
                    case 0x11:
                        {
                            // The data length is 24 bits, taken from bytes 15 to 17. The pilot,
                            // sync, bit lengths, pilot count, used bits and pause are read from
                            // the fixed offsets passed below.
                            int len = word(d, i + 15) | d[i + 17] << 16;
                            AddData(d, i + 18, len, word(d, i), word(d, i + 10), word(d, i + 2), word(d, i + 4),
                                word(d, i + 6), word(d, i + 8), d[i + 12], word(d, i + 13));
                            i += 18 + len;
                            break;
                        }
                    case 0x12:
                        // A single tone: the word at i is the pulse length and the word at i+2 is
                        // how many times it repeats.
                        for (int n = 0; n < word(d, i + 2); n++)
                        {
                            m_Pulses.Add(word(d, i));
                        }
                        i += 4;
                        break;
                    case 0x13:
                        // A count byte, followed by that many pulse-length words.
                        for (int n = 0; n < d[i]; n++)
                        {
                            m_Pulses.Add(word(d, i + 1 + 2 * n));
                        }
                        i += 1 + 2 * d[i];
                        break;
                    case 0x14:
                        {
                            int len = word(d, i + 7) | d[i + 9] << 16;
                            // Passing zero for pilotCount and sync1 makes AddData emit only the
                            // data bits and the pause.
                            AddData(d, i + 10, len, 0, 0, 0, 0, word(d, i), word(d, i + 2), d[i + 4], word(d, i + 5));
                            i += 10 + len;
                            break;
                        }
                    case 0x20:
                        // A nonzero length adds a negative pause entry. A zero length adds nothing
                        // here and adds a 0 stop entry instead.
                        AddPause(word(d, i));
                        if (word(d, i) == 0)
                        {
                            // pause 0: stop the tape
                            m_Pulses.Add(0);
                        }
                        i += 2;
                        break;
                    // These IDs produce no pulses. Each one is skipped using its own length field,
                    // and 0x22 has no body at all.
                    case 0x21: i += 1 + d[i]; break;
                    case 0x22: break;
                    case 0x30: i += 1 + d[i]; break;
                    case 0x31: i += 2 + d[i + 1]; break;
                    case 0x32: i += 2 + word(d, i); break;
                    case 0x33: i += 1 + 3 * d[i]; break;
                    case 0x35: i += 20 + (word(d, i + 16) | word(d, i + 18) << 16); break;
                    case 0x5a: i += 9; break;
                    default:
                        // an unknown block: stop here rather than read past it
                        m_Pulses.Add(0);
                        i = d.Length;
                        break;
                }
            }
            // Leaves the tape loaded but stopped, positioned at its first pulse and first block.
            gbTZXLoaded = true;
            m_PulsePos = 0;
            m_PulseTStates = 0;
            TZXCurBlock = 0;
        }

        private static int word(byte[] d, int i)
        {
            // Little-endian 16-bit read; for example, bytes 0x78 0x08 give 0x0878.
            return d[i] | d[i + 1] << 8;
        }

        /// <summary>
        /// Pilot tone, two sync pulses, then the data bits (two pulses each, most significant bit
        /// first; the last byte has usedBits bits), then the pause.
        /// </summary>
        private void AddData(byte[] d, int start, int len, int pilot, int pilotCount, int sync1, int sync2,
            int zero, int one, int usedBits, int pause)
        {
            for (int n = 0; n < pilotCount; n++)
            {
                m_Pulses.Add(pilot);
            }
            // A zero sync1 skips both sync pulses.
            if (sync1 > 0)
            {
                m_Pulses.Add(sync1);
                m_Pulses.Add(sync2);
            }
            // Also bounded by d.Length, so a length field larger than the file emits only the
            // bytes that are actually present.
            for (int n = 0; n < len && start + n < d.Length; n++)
            {
                // For example, usedBits 6 emits only the top six bits of the last byte, from mask
                // 0x80 down to 0x04.
                int bits = n == len - 1 ? usedBits : 8;
                for (int b = 0; b < bits; b++)
                {
                    int pulse = (d[start + n] & (0x80 >> b)) != 0 ? one : zero;
                    // Each bit becomes two equal pulses, so its two ear flips make one full cycle.
                    m_Pulses.Add(pulse);
                    m_Pulses.Add(pulse);
                }
            }
            AddPause(pause);
        }

        private void AddPause(int ms)
        {
            if (ms > 0)
            {
                // Stored as negative T-states; for example, 1000 ms becomes -3,500,000.
                m_Pulses.Add(-ms * (nTStatesPerSecond / 1000));
            }
        }

        /// <summary>Moves the tape on by tstates and flips the ear bit at the end of each pulse.</summary>
        public void UpdateTZXState(int tstates)
        {
            // The new T-states are added before the loop so that several short pulses can finish
            // in one call. For example, with 3000 T-states against a 2168 pulse, the ear flips
            // once and 832 carry into the next pulse.
            m_PulseTStates += tstates;
            while (gbTZXPlaying)
            {
                if (m_PulsePos >= m_Pulses.Count || m_Pulses[m_PulsePos] == 0)
                {
                    // the tape's end, or a stop
                    m_PulsePos++;
                    m_PulseTStates = 0;
                    StopTZXTape();
                    break;
                }
                int pulse = m_Pulses[m_PulsePos];
                // Once 3500 T-states of a pause have passed, the level drops to low. A pause never
                // flips the bit when it ends.
                if (pulse < 0 && m_PulseTStates >= nTStatesPerSecond / 1000)
                {
                    // a pause holds the level for 1 ms, so that the last edge ends, then goes low
                    glEarBit = 0;
                }
                // The current pulse has not finished, so the loop waits for more T-states.
                if (m_PulseTStates < Math.Abs(pulse))
                {
                    break;
                }
                m_PulseTStates -= Math.Abs(pulse);
                if (pulse > 0)
                {
                    glEarBit ^= 0x40;
                }
                m_PulsePos++;
                // A loop rather than a single step, because several consecutive blocks can start
                // at the same pulse index.
                while (TZXCurBlock + 1 < m_BlockStarts.Count && m_BlockStarts[TZXCurBlock + 1] <= m_PulsePos)
                {
                    TZXCurBlock++;
                }
            }
        }
        #endregion

        #region WAV
        /// <summary>Reads a PCM .wav file: 8 or 16 bits, the first channel, any rate.</summary>
        public void LoadWaveFile(string filename)
        {
            byte[] d = File.ReadAllBytes(filename);
            if (d.Length < 12 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            {
                throw new Exception("WAV: not a WAV file");
            }
            int channels = 0, bits = 0, rate = 0;
            int i = 12;
            // Each chunk is a 4-byte ID and a 32-bit little-endian size, followed by its body.
            while (i + 8 <= d.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, i, 4);
                int size = BitConverter.ToInt32(d, i + 4);
                i += 8;
                if (id == "fmt ")
                {
                    // Requires format tag 1. The channel count, rate and bits per sample are read
                    // from offsets 2, 4 and 14 of the fmt body.
                    if (word(d, i) != 1)
                    {
                        throw new Exception("WAV: not PCM");
                    }
                    channels = word(d, i + 2);
                    rate = BitConverter.ToInt32(d, i + 4);
                    bits = word(d, i + 14);
                }
                else if (id == "data")
                {
                    // A data chunk that comes before any fmt chunk finds channels still 0 and is
                    // rejected.
                    if (channels == 0 || (bits != 8 && bits != 16))
                    {
                        throw new Exception("WAV: 8 or 16 bit PCM only");
                    }
                    // Bytes per frame; for example, stereo 16-bit gives 4. The count is capped by
                    // the bytes actually present after the chunk header.
                    int frame = channels * bits / 8;
                    int count = Math.Min(size, d.Length - i) / frame;
                    byte[] samples = new byte[count];
                    for (int n = 0; n < count; n++)
                    {
                        int at = i + n * frame;
                        // Takes only the first channel. For 16-bit data it keeps the signed high
                        // byte plus 128, so 0x7F becomes 255, 0x00 becomes 128 and 0x80 becomes 0.
                        samples[n] = bits == 8 ? d[at] : (byte)(((sbyte)d[at + 1]) + 128);
                    }
                    // The old tape is unloaded only after the new data is fully read, so a failed
                    // load keeps it.
                    Unload();
                    m_WaveSamples = samples;
                    m_WaveRate = rate;
                    m_WaveTStates = 0;
                    gWaveLoaded = true;
                    return;
                }
                // Chunks are padded to an even length; for example, a 17-byte chunk advances i by
                // 18.
                i += size + (size & 1);
            }
            throw new Exception("WAV: no data");
        }

        /// <summary>Moves on by tstates; a sample above the middle sets the ear bit.</summary>
        public void updateWaveState(int tstates)
        {
            m_WaveTStates += tstates;
            // For example, at 44100 Hz, 35000 T-states give sample 441. The long type keeps the
            // product from overflowing as the T-state count grows.
            long n = m_WaveTStates * m_WaveRate / nTStatesPerSecond;
            if (m_WaveSamples == null || n >= m_WaveSamples.Length)
            {
                // Running past the last sample stops play and rewinds, so the next start begins at
                // the first sample.
                StopTZXTape();
                m_WaveTStates = 0;
                return;
            }
            // Strictly above 128; a sample of exactly 128 counts as low.
            glEarBit = m_WaveSamples[n] > 128 ? 0x40 : 0;
        }
        #endregion
    }
}
