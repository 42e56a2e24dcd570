/*
 * Tests the gain stage, multiband EQ, single EQ bands and the channel down-mix against numbers
 * worked out by hand. Sources are either a fixed in-memory buffer or a generated sine written to a
 * WAV file and read back. EQ levels are measured as RMS after skipping the first 8820 values, so
 * that the filters' start-up transient is left out.
 */
using System;
using AIStreamEngine.DataFlow;
using AIStreamEngine.DataFlow.EQ;
using Xunit;
using static AIStreamEngine.DataFlow.AudioStream;

namespace AIStreamEngine.Tests
{
    public class ProcessingTests
    {
        /// <summary>
        /// Picks float32 when float data is given and int16 otherwise. The buffer is created empty
        /// at 44.1 kHz, and then the caller's arrays are assigned to it.
        /// </summary>
        static AudioBuffer Buffer(int channels, float[] floatData = null, short[] intData = null)
        {
            var type = floatData != null ? AudioFormat.AudioFormatType.float32 : AudioFormat.AudioFormatType.int16;
            var buffer = AudioBuffer.CreateBuffer(new AudioFormat(type, 44100, channels), 0);
            buffer.floatData = floatData;
            buffer.intData = intData;
            return buffer;
        }

        [Fact]
        public void GainStreamScalesFloatAndInt16Buffers()
        {
            var source = new BufferSource { Buffer = Buffer(2, new[] { 0.5f, -0.25f }) };
            var gain = new GainStream(source) { gainFactor = 2 };
            Assert.Equal(new[] { 1f, -0.5f }, gain.GetNextBuffer(new BufferRequestData()).floatData);
            // The source buffer still holds its original values, so gain writes its result to a
            // separate buffer rather than scaling in place.
            Assert.Equal(new[] { 0.5f, -0.25f }, source.Buffer.floatData);

            source.Buffer = Buffer(2, intData: new short[] { 1000, -3001 });
            gain.gainFactor = 0.5f;
            // -3001 times 0.5 is -1500.5, and the expected result is -1500.
            Assert.Equal(new short[] { 500, -1500 }, gain.GetNextBuffer(new BufferRequestData()).intData);
            gain.gainFactor = 2;
            source.Buffer = Buffer(2, intData: new short[] { 20000, -20000 });
            // 20000 times 2 is 40000, which is out of range for int16, so the result is expected
            // to clamp to short.MaxValue and short.MinValue.
            Assert.Equal(new short[] { short.MaxValue, short.MinValue }, gain.GetNextBuffer(new BufferRequestData()).intData);
        }

        static WavStream Tone(double frequency, string name) => TestWav.Stream(name, TestWav.Sine(frequency, 44100));

        static double Level(AudioStream stream)
        {
            // Seeks back to the start so that repeated calls measure the same stretch of audio.
            stream.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 0));
            return TestWav.Rms(stream.GetNextBuffer(new BufferRequestData(44100)).floatData, 8820);
        }

        [Fact]
        public void MultibandEQRaisesTheBandItIsToldTo()
        {
            var eq1k = new MultibandEQ(44100);
            eq1k.SetParentStream(Tone(1000, "1k.wav"));
            eq1k.SetDefault5BandEQ();
            var eq100 = new MultibandEQ(44100);
            eq100.SetParentStream(Tone(100, "100.wav"));
            eq100.SetDefault5BandEQ();
            double before1k = Level(eq1k), before100 = Level(eq100);

            eq1k.SetBandGain(2, 12);
            eq100.SetBandGain(2, 12);
            // A +12 dB boost is a factor of about 3.98, so a 1 kHz tone in band 2 should rise into
            // the range 3 to 4.5. A 100 Hz tone should barely change.
            Assert.InRange(Level(eq1k) / before1k, 3, 4.5);
            Assert.InRange(Level(eq100) / before100, 0.95, 1.1);

            var other = new MultibandEQ(48000);
            other.SetParentStream(Tone(1000, "1k.wav"));
            // An EQ built for 48 kHz is fed a 44.1 kHz source. Assert.Throws requires exactly
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => other.GetNextBuffer(new BufferRequestData()));
        }

        [Fact]
        public void MultibandEQSeekResetsTheBands()
        {
            var eq = new MultibandEQ(44100);
            eq.SetParentStream(Tone(1000, "1k.wav"));
            eq.SetDefault5BandEQ();
            var first = eq.GetNextBuffer(new BufferRequestData(1000)).floatData;
            eq.GetNextBuffer(new BufferRequestData(1000));
            eq.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 0));
            // The output after the seek matches the first read, so seeking must clear the filter
            // state built up by the two earlier reads.
            Assert.Equal(first, eq.GetNextBuffer(new BufferRequestData(1000)).floatData);
        }

        /// <summary>Change in dB of a 100 Hz and an 8 kHz tone through one band.</summary>
        [Theory]
        [InlineData(EQBand.EQType.PeakEQ, 8000, 0.0, 12.0)]
        [InlineData(EQBand.EQType.LowShelf, 1000, 12.0, 0.0)]
        [InlineData(EQBand.EQType.HighShelf, 1000, 0.0, 12.0)]
        [InlineData(EQBand.EQType.HighPass, 1000, -40.0, 0.0)]
        [InlineData(EQBand.EQType.LowPass, 1000, 0.0, -40.0)]
        [InlineData(EQBand.EQType.HighPass, 1000, -40.0, 0.0, 0.0)]
        [InlineData(EQBand.EQType.LowPass, 1000, 0.0, -40.0, 0.0)]
        public void EachEQTypeShapesLowAndHighTones(EQBand.EQType type, double frequency, double lowDb, double highDb, double gain = 12)
        {
            // Shelf and peak bands use Q 1 and pass filters use 0.707. The last two data rows set
            // gain to 0 and expect the same result, so gain does not affect pass filters.
            bool shelfOrPeak = type != EQBand.EQType.HighPass && type != EQBand.EQType.LowPass;
            foreach (var (tone, expected) in new[] { (100.0, lowDb), (8000.0, highDb) })
            {
                var band = new EQBand(type, 44100, frequency, shelfOrPeak ? 1 : 0.707, gain);
                var data = TestWav.Sine(tone, 44100);
                double before = TestWav.Rms(data, 8820);
                band.ProcessBuffer(data);
                // Each expected change in dB is allowed a tolerance of plus or minus 3 dB.
                Assert.InRange(20 * Math.Log10(TestWav.Rms(data, 8820) / before), expected - 3, expected + 3);
            }
        }

        [Fact]
        public void DownMixFoldsChannelPairsToStereo()
        {
            var source = new BufferSource { Buffer = Buffer(8, new[] { 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f }) };
            var downMix = new DownMix();
            downMix.SetParentStream(source);
            downMix.ChannelLevel[1] = 0;
            downMix.ChannelLevel[2] = 0.5f;
            downMix.ChannelBalance = new[] { -0.5f, 0f, 0.5f, 0f };
            var result = downMix.GetNextBuffer(new BufferRequestData(1));
            Assert.Equal(2, result.format.Channels);
            // ChannelLevel and ChannelBalance apply per channel pair. For example, pair 2 has
            // level 0.5 and balance 0.5, so channel 5 reaches the left side as 5×0.5×0.5 while
            // channel 6 reaches the right side as 6×0.5. Pair 1 has level 0 and is dropped. Pair 0
            // has balance -0.5, which halves channel 2 on the right.
            Assert.Equal(new[] { 1f + 5 * 0.5f * 0.5f + 7, 2 * 0.5f + 6 * 0.5f + 8 }, result.floatData);

            // A lone last channel, as in a mono source, goes to both sides.
            source.Buffer = Buffer(1, new[] { 0.5f, -0.25f });
            // The level is reset to 1 and the balance to 0 so that the mono sample is copied
            // unchanged to both sides.
            downMix.ChannelLevel[0] = 1;
            downMix.ChannelBalance = new[] { 0f };
            Assert.Equal(new[] { 0.5f, 0.5f, -0.25f, -0.25f }, downMix.GetNextBuffer(new BufferRequestData(2)).floatData);
        }
    }
}
