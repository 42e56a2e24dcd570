/*
 * Tests LargeBlockStream in bypass and normal mode. The first request after a start or a far seek
 * only begins a block and returns StartedNewRequest. Audio then follows, and a seek inside the
 * cached block is served at once. Read and AssertSame are shared with ModelTests through a static
 * using, so their rules on counts and status buffers apply there too.
 */
using System.Collections.Generic;
using AIStreamEngine.DataFlow;
using Xunit;
using static AIStreamEngine.DataFlow.AudioStream;

namespace AIStreamEngine.Tests
{
    public class LargeBlockStreamTests
    {
        /// <summary>Reads until frames have come or the stream ends, skipping the status buffers.</summary>
        internal static List<float> Read(AudioStream stream, int frames, int request = 10000)
        {
            var result = new List<float>();
            // Two floats per stereo frame. The long multiply keeps frames = int.MaxValue, which
            // ModelTests passes to read to the end, from overflowing.
            while (result.Count < frames * 2L)
            {
                var buffer = stream.GetNextBuffer(new BufferRequestData(request));
                // Status buffers that are neither valid nor EndOfFile are skipped, and the stream
                // is asked again. The result can exceed frames by up to one request less a frame.
                if (buffer.isValid())
                    result.AddRange(buffer.floatData);
                else if (buffer.Result == AudioBuffer.ResultEnum.EndOfFile)
                    break;
            }
            return result;
        }

        internal static void AssertSame(float[] expected, int start, List<float> actual, double tolerance = 1e-4)
        {
            // Compares only as many samples as were read, starting at expected[start]. A short
            // read still passes, so callers check the count themselves where it matters.
            for (int i = 0; i < actual.Count; i++)
                Assert.True(System.Math.Abs(expected[start + i] - actual[i]) <= tolerance, $"sample {i}: {expected[start + i]} != {actual[i]}");
        }

        [Fact]
        public void BypassGivesTheInputAcrossBlocksAndSeeks()
        {
            var samples = TestWav.Sine(441, 20 * 44100);
            var wav = TestWav.Stream("20s.wav", samples);
            var stream = new LargeBlockStream { Bypass = true };
            stream.SetParentStream(wav);

            // The first request only starts a block and carries no audio.
            Assert.Equal(AudioBuffer.ResultEnum.StartedNewRequest, stream.GetNextBuffer(new BufferRequestData(10000)).Result);
            var audio = Read(stream, 250000);
            // 250000 is a multiple of the 10000-frame request, so Read stops exactly at 500000
            // floats.
            Assert.Equal(250000 * 2, audio.Count);
            AssertSame(samples, 0, audio);

            // Frame 1000 is still in the cached block, so the next buffer is valid at once and
            // starts at float 2000.
            stream.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 1000));
            var cached = stream.GetNextBuffer(new BufferRequestData(10000));
            Assert.True(cached.isValid());
            AssertSame(samples, 2000, new List<float>(cached.floatData));

            // 14 s is frame 617400, outside the cached data. A new block starts, and the audio
            // then begins at float 14 × 44100 × 2 = 1234800.
            stream.Seek(AudioPosition.CreateTimePos(AudioPosition.PositionType.Absolute, 14));
            Assert.Equal(AudioBuffer.ResultEnum.StartedNewRequest, stream.GetNextBuffer(new BufferRequestData(10000)).Result);
            AssertSame(samples, 14 * 44100 * 2, Read(stream, 100000));
        }

        [Fact]
        public void FirstReadStartsABlockThenAudioComes()
        {
            var wav = TestWav.Stream("5s.wav", TestWav.Sine(441, 5 * 44100));
            var stream = new LargeBlockStream();
            stream.SetParentStream(wav);
            Assert.Equal(AudioBuffer.ResultEnum.StartedNewRequest, stream.GetNextBuffer(new BufferRequestData(1000)).Result);
            var audio = stream.GetNextBuffer(new BufferRequestData(1000));
            Assert.True(audio.isValid());
            Assert.Equal(1000, audio.Length);
            // The position advances by the frames returned: 1000 after one 1000-frame buffer.
            Assert.Equal(1000, stream.GetCurrentPosition().SamplePos);

            // A 16-bit source is turned into floats on the block's first read too.
            var int16 = AudioBuffer.CreateBuffer(new AudioFormat(AudioFormat.AudioFormatType.int16, 44100, 2), 0);
            int16.intData = new short[] { 16384, -8192 };
            var fromInt16 = new LargeBlockStream { Bypass = true };
            fromInt16.SetParentStream(new BufferSource { Buffer = int16 });
            Assert.Equal(AudioBuffer.ResultEnum.StartedNewRequest, fromInt16.GetNextBuffer(new BufferRequestData(1)).Result);
            // Int16 samples are divided by 32767, so 16384 becomes about 0.50002 and -8192 about
            // -0.25001.
            Assert.Equal(new[] { 16384 / 32767f, -8192 / 32767f }, fromInt16.GetNextBuffer(new BufferRequestData(1)).floatData);
        }
    }
}
