using System;
using System.IO;
using System.Text;
using AIStreamEngine.DataFlow;

namespace AIStreamEngine.Tests
{
    /// <summary>Writes WAV files into a temp folder for the tests.</summary>
    static class TestWav
    {
        public static string Dir = Path.Combine(Path.GetTempPath(), "AIStreamEngine.Tests");

        /// <summary>format 1 (PCM, 8/16/32 bits) or 3 (32-bit float), in WAVE_FORMAT_EXTENSIBLE if asked; samples interleaved, in [-1, 1].</summary>
        public static string Write(string name, float[] samples, int sampleRate = 44100, int channels = 2, int bits = 32, int format = 3, bool extensible = false)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            int bytes = bits / 8;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write((extensible ? 60 : 36) + samples.Length * bytes);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(extensible ? 40 : 16);
                w.Write((short)(extensible ? 0xFFFE : format));
                w.Write((short)channels);
                w.Write(sampleRate);
                w.Write(sampleRate * channels * bytes);
                w.Write((short)(channels * bytes));
                w.Write((short)bits);
                if (extensible)
                {
                    // cbSize, valid bits, channel mask, then the subformat GUID, whose first bytes are the format
                    w.Write((short)22);
                    w.Write((short)bits);
                    w.Write(channels == 1 ? 4 : 3);
                    w.Write(format);
                    w.Write(new byte[] { 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 });
                }
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(samples.Length * bytes);
                foreach (var s in samples)
                {
                    if (format == 3) w.Write(s);
                    else if (bits == 8) w.Write((byte)Math.Round(s * 127 + 128));
                    else if (bits == 16) w.Write((short)Math.Round(s * 32767));
                    else w.Write((int)Math.Round(s * int.MaxValue));
                }
            }
            return path;
        }

        /// <summary>Writes the samples as a 44.1 kHz stereo float WAV and loads it into a WavStream.</summary>
        public static WavStream Stream(string name, float[] samples)
        {
            var wav = new WavStream();
            Xunit.Assert.True(wav.LoadWavFile(Write(name, samples)));
            return wav;
        }

        /// <summary>A sine of the given frequency and amplitude, the same on every channel.</summary>
        public static float[] Sine(double frequency, int frames, int sampleRate = 44100, int channels = 2, double amplitude = 0.5)
        {
            var data = new float[frames * channels];
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                    data[i * channels + c] = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * i / sampleRate));
            return data;
        }

        public static double Rms(float[] data, int from = 0)
        {
            double sum = 0;
            for (int i = from; i < data.Length; i++)
                sum += data[i] * data[i];
            return Math.Sqrt(sum / (data.Length - from));
        }
    }

    /// <summary>A source that hands out the same buffer on every read.</summary>
    class BufferSource : AudioStream
    {
        public AudioBuffer Buffer;

        public override AudioBuffer GetNextBuffer(BufferRequestData requestData) => Buffer;
    }
}
