// Stand-in for the sound card's playback library (namespace WaveOut): these machines have no audio
// device. When the environment variable WAVEOUT names a file, each frame's samples are appended to
// it as raw 8-bit unsigned 44100 Hz mono; else they are dropped.
using System;
using System.IO;

namespace WaveOut
{
    public class WaveOutPlayer : IDisposable
    {
        /// <summary>Samples in one 50 Hz frame at 44100 Hz.</summary>
        public int WAV_BUFFER_SIZE = 882;

        private string m_File;

        public void InitializeWaveOut()
        {
            m_File = Environment.GetEnvironmentVariable("WAVEOUT");
        }

        public void Play(byte[] samples)
        {
            if (string.IsNullOrEmpty(m_File))
            {
                return;
            }
            using (FileStream f = new FileStream(m_File, FileMode.Append, FileAccess.Write))
            {
                f.Write(samples, 0, Math.Min(samples.Length, WAV_BUFFER_SIZE));
            }
        }

        public void Dispose()
        {
            m_File = null;
        }
    }
}
