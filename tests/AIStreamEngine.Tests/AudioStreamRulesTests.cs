/*
 * Checks rules of the data-flow types that need no audio device. AudioPosition converts between
 * sample rates, and a set time wins over a set sample count. An EndOfFile buffer counts as valid
 * only while it carries data. GetParentDataSource walks the parent chain to the source and gives
 * null for a stream with no parent.
 */
using AIStreamEngine.DataFlow;
using Xunit;
using static AIStreamEngine.DataFlow.AudioStream;

namespace AIStreamEngine.Tests
{
    public class AudioStreamRulesTests
    {
        [Fact]
        public void PositionsConvertBetweenRatesAndTimeTakesPrecedence()
        {
            // Sample 44100 at 44.1 kHz is one second, which is sample 48000 at 48 kHz.
            Assert.Equal(48000, AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 44100).GetSamplePos(48000));
            var both = AudioPosition.CreateTimePos(AudioPosition.PositionType.Absolute, 1.5f);
            both.SamplePos = 10;
            // The time of 1.5 s is used and SamplePos 10 is ignored: 1.5 × 44100 = 66150.
            Assert.Equal(66150, both.GetSamplePos(44100));
            // Without a rate argument, 88200 samples give 2 s, so 44100 Hz is assumed.
            Assert.Equal(2f, AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 88200).GetTimePos());
        }

        [Fact]
        public void EndOfFileBufferIsValidOnlyWithData()
        {
            var withData = AudioBuffer.CreateBuffer(new AudioFormat(AudioFormat.AudioFormatType.float32, 44100, 2), 0);
            withData.floatData = new float[4];
            withData.Result = AudioBuffer.ResultEnum.EndOfFile;
            Assert.True(withData.isValid());
            Assert.False(new AudioBuffer(AudioBuffer.ResultEnum.EndOfFile).isValid());
            Assert.False(new AudioBuffer(AudioBuffer.ResultEnum.WaitingForRequest).isValid());
        }

        [Fact]
        public void ParentDataSourceIsFoundThroughAChain()
        {
            var wav = new WavStream();
            var gain = new GainStream(wav);
            var downMix = new DownMix();
            downMix.SetParentStream(gain);
            Assert.Same(wav, downMix.GetParentDataSource());
            Assert.Null(new GainStream().GetParentDataSource());
        }
    }
}
