// Stand-in for the separate WaveUtil audio utility, which no registry here serves. Its one method
// hands the reading on to NAudio.Core, so it reads what NAudio.Core reads without Windows: WAV and
// AIFF. The last argument, reserved, does nothing: its one caller passes 0.
using System;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WaveUtil
{
    public static class AudioFileReader
    {
        /// <summary>
        /// Reads at most maxSeconds of the file from startSeconds on, converted to the given channel
        /// count and resampled to the given rate, as interleaved floats; null when the file can't be
        /// read.
        /// </summary>
        public static float[] GetAudioFileSamples(string path, int sampleRate, int channels, double startSeconds, double maxSeconds, int reserved)
        {
            try
            {
                WaveStream reader;
                try
                {
                    reader = new WaveFileReader(path);
                }
                catch (FormatException)
                {
                    reader = new AiffFileReader(path);
                }
                using (reader)
                {
                    ISampleProvider samples = reader.ToSampleProvider();
                    if (samples.WaveFormat.Channels == 2 && channels == 1)
                        samples = new StereoToMonoSampleProvider(samples);
                    else if (samples.WaveFormat.Channels != channels)
                        samples = new MultiplexingSampleProvider(new[] { samples }, channels);
                    if (samples.WaveFormat.SampleRate != sampleRate)
                        samples = new WdlResamplingSampleProvider(samples, sampleRate);

                    long skip = (long)(startSeconds * sampleRate) * channels, take = (long)(maxSeconds * sampleRate) * channels;
                    var result = new List<float>();
                    var block = new float[sampleRate * channels];
                    long position = 0;
                    int read;
                    while (result.Count < take && (read = samples.Read(block, 0, block.Length)) > 0)
                    {
                        for (int i = 0; i < read; i++, position++)
                        {
                            if (position >= skip && result.Count < take)
                                result.Add(block[i]);
                        }
                    }
                    return result.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
