// Stand-in for the sound card's recording library (namespace WaveLib): these machines have no
// audio device. When the environment variable WAVEIN names a raw 8-bit mono file, the recorder
// hands that file's samples to the callback, one buffer each time a real recorder would have
// filled one (bufferSize / rate seconds apart), on a background thread, then stops; else it
// records nothing.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace WaveLib
{
    public delegate void BufferDoneEventHandler(IntPtr data, int size);

    public class WaveFormat
    {
        public int nSamplesPerSec;
        public int wBitsPerSample;
        public int nChannels;

        public WaveFormat(int rate, int bits, int channels)
        {
            nSamplesPerSec = rate;
            wBitsPerSample = bits;
            nChannels = channels;
        }
    }

    public class WaveInRecorder : IDisposable
    {
        private volatile bool m_Stopped;

        public WaveInRecorder(int device, WaveFormat format, int bufferSize, int bufferCount, BufferDoneEventHandler doneProc)
        {
            string file = Environment.GetEnvironmentVariable("WAVEIN");
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            byte[] samples = File.ReadAllBytes(file);
            int interval = (int)(1000L * bufferSize / format.nSamplesPerSec);
            Thread thread = new Thread(() =>
            {
                IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    for (int pos = 0; pos < samples.Length && !m_Stopped; pos += bufferSize)
                    {
                        Thread.Sleep(interval);
                        int size = Math.Min(bufferSize, samples.Length - pos);
                        Marshal.Copy(samples, pos, buffer, size);
                        if (!m_Stopped)
                        {
                            doneProc(buffer, size);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            m_Stopped = true;
        }
    }
}
