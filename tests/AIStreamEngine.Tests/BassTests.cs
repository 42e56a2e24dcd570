/*
 * Runs the BASS-backed classes on WAV files written for each test. BassFileStream must resample to
 * 44.1 kHz stereo, read to an EndOfFile buffer and seek back. StemSeparationStream_v1 must serve
 * its parent as a float WAV through a BASS handle, and v2 must pass a parent through until BASS
 * reports the end. BassEQ must raise a band and go flat again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AIStreamEngine.BassExtensions;
using AIStreamEngine.DataFlow;
using AIStreamEngine.DataFlow.Media;
using Xunit;
using static AIStreamEngine.DataFlow.AudioStream;

namespace AIStreamEngine.Tests
{
    public class BassTests
    {
        /// <summary>
        /// Decode-only float streams are never played. Their samples are pulled with ChannelGetData
        /// as 32-bit floats.
        /// </summary>
        const BASSFlag DecodeFlags = BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE;

        [Fact]
        public void BassFileStreamGives44100StereoFromA48kMonoFile()
        {
            // One second of a mono 480 Hz tone at 48 kHz. Resampled, it should last about 44100
            // frames; the ranges allow a few frames of resampler slack at either end.
            var stream = new BassFileStream(TestWav.Write("48k-mono.wav", TestWav.Sine(480, 48000, 48000, 1), 48000, 1, 16, 1));
            Assert.InRange(stream.GetStreamLength().SamplePos, 44090, 44110);

            var first = stream.GetNextBuffer(new BufferRequestData(4410));
            Assert.Equal(2, first.format.Channels);
            Assert.Equal(44100, first.format.SampleRate);
            Assert.InRange(first.Length, 4405, 4410);
            // Floats 1000 and 1001 are frame 500's left and right samples. They match because the
            // mono source fills both channels.
            Assert.Equal(first.floatData[1001], first.floatData[1000]);
            // 480 Hz at 44.1 kHz: one period is 91.875 output frames
            Assert.Equal(Math.Sin(2 * Math.PI * 480 * 100 / 44100) * 0.5, first.floatData[200], 2);

            long frames = first.Length;
            AudioBuffer buffer, last = first;
            // Stops at the first invalid buffer, while last keeps the final valid one. That buffer
            // must itself be marked EndOfFile, so the end arrives together with data.
            while ((buffer = stream.GetNextBuffer(new BufferRequestData(10000))).isValid())
                frames += (last = buffer).Length;
            Assert.Equal(AudioBuffer.ResultEnum.EndOfFile, last.Result);
            Assert.False(buffer.isValid());
            Assert.InRange(frames, 44090, 44110);

            stream.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 0));
            // After a seek back to 0 the first buffer must repeat exactly, so resampling restarts
            // the same way.
            Assert.Equal(first.floatData, stream.GetNextBuffer(new BufferRequestData(4410)).floatData);

            // A missing file throws from the constructor rather than giving an empty stream.
            Assert.Throws<ArgumentException>(() => new BassFileStream(Path.Combine(TestWav.Dir, "missing.wav")));
        }

        [Fact]
        public void StemSeparationStream_v1ServesTheParentAsAFloatWav()
        {
            // For 800 data bytes, the RIFF size is 800 + 36 = 836. Format tag 3 is IEEE float, and
            // the byte rate is 44100 × 8 for stereo 32-bit floats.
            var header = StemSeparationStream_v1.CreateWavHeader(800);
            Assert.Equal(44, header.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(header, 0, 4));
            Assert.Equal(836, BitConverter.ToInt32(header, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(header, 8, 8));
            Assert.Equal(3, BitConverter.ToInt16(header, 20));
            Assert.Equal(44100 * 8, BitConverter.ToInt32(header, 28));
            Assert.Equal(800, BitConverter.ToInt32(header, 40));

            var samples = TestWav.Sine(440, 44100);
            var wav = TestWav.Stream("v1.wav", samples);
            var stream = new StemSeparationStream_v1(wav, (int)DecodeFlags, 44100);
            var info = new Bass.BASS_CHANNELINFO();
            Assert.True(Bass.ChannelGetInfo(stream.streamHandle, ref info));
            Assert.Equal(44100, info.freq);
            Assert.Equal(2, info.chans);
            // The length is in bytes: 44100 frames × 8.
            Assert.Equal(44100 * 8, Bass.ChannelGetLength(stream.streamHandle));

            var data = new float[2000];
            // 8000 bytes are 2000 floats, or 1000 frames, returned unchanged from the parent.
            Assert.Equal(8000, Bass.ChannelGetData(stream.streamHandle, data, 8000));
            Assert.Equal(samples.Take(2000), data);

            // Byte 80000 / 8 is frame 10000, which the parent must report as its position. Data
            // then resume at float 20000.
            Assert.True(Bass.ChannelSetPosition(stream.streamHandle, 80000));
            Assert.Equal(10000, wav.GetCurrentPosition().SamplePos);
            Bass.ChannelGetData(stream.streamHandle, data, 8000);
            Assert.Equal(samples.Skip(20000).Take(2000), data);

            int handle = stream.streamHandle;
            stream.Dispose();
            // Dispose must free the BASS stream, so the old handle no longer answers.
            Assert.False(Bass.ChannelGetInfo(handle, ref info));
        }

        [Fact]
        public void StemSeparationStream_v2PullsTheParentToItsEnd()
        {
            var samples = TestWav.Sine(440, 30000);
            var wav = TestWav.Stream("v2.wav", samples);
            var stream = new StemSeparationStream_v2(wav);
            var pulled = new List<float>();
            var data = new float[16384];
            int got;
            // Reads until ChannelGetData returns -1. The error code must then be BASS_ERROR_ENDED
            // and every sample must have arrived unchanged.
            while ((got = Bass.ChannelGetData(stream.streamHandle, data, data.Length * 4)) >= 0)
                pulled.AddRange(data.Take(got / 4));
            Assert.Equal((int)Bass.BASSError.BASS_ERROR_ENDED, Bass.ErrorGetCode());
            Assert.Equal(samples, pulled);

            // v2's Seek takes a frame count and hands it on to the parent.
            stream.Seek(1000);
            Assert.Equal(1000, wav.GetCurrentPosition().SamplePos);
        }

        [Fact]
        public void BassEQRaisesItsBandAndGoesFlatAgain()
        {
            var tone = TestWav.Sine(500, 44100);
            int handle = Bass.StreamCreateFile(false, TestWav.Write("500.wav", tone), 0, 0, DecodeFlags);
            Assert.NotEqual(0, handle);
            var eq = new BassEQ(handle);
            eq.CreateDefaultEQ();
            double input = TestWav.Rms(tone, 17640);

            // Rewinds the handle and decodes the whole tone again on each call, so every level
            // goes through the current effects from the same start.
            Func<double> level = () =>
            {
                var data = new float[tone.Length];
                Bass.ChannelSetPosition(handle, 0);
                Bass.ChannelGetData(handle, data, data.Length * 4);
                return TestWav.Rms(data, 17640);
            };
            // The default bands start flat, so the level matches the dry tone to three decimals.
            Assert.Equal(input, level(), 3);
            eq.SetBandGain(0, 12);
            Assert.Equal(12f, eq.Bands[0].fGain);
            // +12 dB is an amplitude factor of about 3.98, hence the 3.8 to 4.2 range. This only
            // holds if the 500 Hz tone falls in band 0.
            Assert.InRange(level() / input, 3.8, 4.2);
            // New bands replace the old ones on the channel.
            eq.CreateDefaultEQ();
            Assert.Equal(input, level(), 3);
            eq.SetBandGain(0, 12);
            Assert.InRange(level() / input, 3.8, 4.2);
            eq.SetBandGain(0, 0);
            // Setting the gain back to 0 dB must restore the dry level.
            Assert.Equal(input, level(), 3);
            Bass.StreamFree(handle);
        }
    }
}
