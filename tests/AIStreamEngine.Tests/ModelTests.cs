/*
 * Runs OpenVINOModelWrapper on a placeholder ONNX model copied beside the test binary. Its eight
 * output channels are four stereo stems, each the input times one of StemGains. Chain builds a WAV
 * source, a TensorFlowModelStream and a DownMix. Because the gains sum to 1, the down-mix at full
 * levels must give back the input across blocks, bypass switches, seeks and a channel-first
 * wrapper.
 */
using System;
using System.IO;
using System.Linq;
using AIStreamEngine.DataFlow;
using AIStreamEngine.ML;
using Xunit;
using static AIStreamEngine.DataFlow.AudioStream;
using static AIStreamEngine.Tests.LargeBlockStreamTests;

namespace AIStreamEngine.Tests
{
    public class ModelTests
    {
        static readonly string ModelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stems-placeholder.onnx");
        /// <summary>
        /// These add up to 1, so a DownMix at level 1 for every stem reproduces the input. Muting
        /// stem 0 leaves 0.6 of it.
        /// </summary>
        static readonly float[] StemGains = { 0.4f, 0.3f, 0.2f, 0.1f };

        static OpenVINOModelWrapper Wrapper(string path = null, int sampleRate = 44100)
        {
            var wrapper = new OpenVINOModelWrapper();
            wrapper.SetModelSettings(path ?? ModelPath, _model_SampleRate: sampleRate);
            return wrapper;
        }

        [Fact]
        public void OpenVINOModelWrapperRunsThePlaceholderModel()
        {
            var wrapper = Wrapper();
            var input = TestWav.Sine(441, 196608);
            var output = new float[0];
            // Run gives false before Init.
            Assert.False(wrapper.Run(input, ref output));

            Assert.True(wrapper.Init());
            Assert.True(wrapper.Initialized);
            Assert.True(wrapper.IsReady());
            Assert.True(wrapper.Run(input, ref output));
            // 196608 frames × 8 output channels.
            Assert.Equal(196608 * 8, output.Length);
            for (int i = 0; i < output.Length; i += 997)
                Assert.Equal(input[i / 8 * 2 + i % 2] * StemGains[i % 8 / 2], output[i], 6);

            Assert.True(wrapper.Fit(input));
            // After Init, Fit succeeds once and then throws. SetModelSettings also throws once the
            // model is set up.
            Assert.Throws<Exception>(() => wrapper.Fit(input));
            Assert.Throws<Exception>(() => wrapper.SetModelSettings(ModelPath));

            var missing = Wrapper(Path.Combine(TestWav.Dir, "missing.onnx"));
            Assert.False(missing.Init());
            Assert.Equal("Error reading model", missing.errorMessage);
        }

        static (float[] samples, TensorFlowModelStream model, DownMix downMix) Chain(string name, int seconds, ITensorFlowModelWrapper wrapper = null, float[] samples = null)
        {
            // Defaults to a 441 Hz sine lasting seconds. With samples given, seconds is unused,
            // which is why those callers pass 0.
            samples ??= TestWav.Sine(441, seconds * 44100);
            var model = new TensorFlowModelStream();
            model.SetParentStream(TestWav.Stream(name, samples));
            Assert.True(model.Init(wrapper ?? Wrapper(), false));
            var downMix = new DownMix();
            downMix.SetParentStream(model);
            return (samples, model, downMix);
        }

        [Fact]
        public void TensorFlowModelStreamGivesBackTheInputThroughADownMix()
        {
            var wrapper = Wrapper();
            var (samples, model, downMix) = Chain("10s.wav", 10, wrapper);
            // Init must take the block length from the model and must already have called Fit.
            Assert.Equal(196608, wrapper.DataLengthSamples);
            Assert.Equal(8, model.OutputFormat.Channels);
            Assert.True(wrapper.FitCalled);
            // A reset sets the model up again and fits it anew.
            Assert.True(model.Init(wrapper, true));

            var audio = Read(downMix, int.MaxValue);
            // The output may run up to 10000 frames past the source's end. Only the source's
            // length is compared.
            Assert.InRange(audio.Count / 2, samples.Length / 2, samples.Length / 2 + 10000);
            AssertSame(samples, 0, audio.GetRange(0, samples.Length));
        }

        [Fact]
        public void TensorFlowModelStreamMutesAStemAndSwitchesBypass()
        {
            var (samples, model, downMix) = Chain("10s.wav", 10);
            downMix.ChannelLevel[0] = 0;
            var muted = Read(downMix, 100000);
            // With stem 0 muted, 1 - 0.4 = 0.6 of the input remains.
            AssertSame(samples.Select(s => s * 0.6f).ToArray(), 0, muted);

            downMix.ChannelLevel[0] = 1;
            model.Bypass = true;
            var bypassed = Read(downMix, 200000);
            model.Bypass = false;
            var again = Read(downMix, 100000);
            // Turning bypass on and off must leave no gap: each read carries on exactly where the
            // last one ended.
            AssertSame(samples, muted.Count, bypassed);
            AssertSame(samples, muted.Count + bypassed.Count, again);

            // A block begun after a seek has no left fade, so switching bypass off must not undo one.
            (_, model, downMix) = Chain("10s.wav", 10, new ChannelFirstModel());
            model.Bypass = true;
            // ChannelFirstModel is the wrapper for this chain, so this seek and bypass switch also
            // pass through the NCW conversion.
            model.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 175000));
            var seekBypassed = Read(downMix, 1000, 1000);
            model.Bypass = false;
            AssertSame(samples, 175000 * 2, seekBypassed.Concat(Read(downMix, 20000)).ToList());
        }

        [Fact]
        public void TensorFlowModelStreamReadsAShortSourceAndASeekNearTheEnd()
        {
            var (shortSamples, _, shortMix) = Chain("2s.wav", 2);
            var audio = Read(shortMix, int.MaxValue);
            AssertSame(shortSamples, 0, audio.GetRange(0, shortSamples.Length));

            // A source of exactly one block: its last read fills the block, and the next is an empty end of file.
            var (blockSamples, _, blockMix) = Chain("block.wav", 0, samples: TestWav.Sine(441, 196608));
            var whole = Read(blockMix, int.MaxValue);
            Assert.InRange(whole.Count / 2, 196608, 196608 + 20000);
            AssertSame(blockSamples, 0, whole.GetRange(0, blockSamples.Length));

            var (samples, model, downMix) = Chain("10s.wav", 10);
            model.Seek(AudioPosition.CreateTimePos(AudioPosition.PositionType.Absolute, 9));
            var tail = Read(downMix, int.MaxValue);
            // The tail starts at float 9 × 44100 × 2 = 793800. Only its first second is compared,
            // as the stream may pad past the end.
            AssertSame(samples, 9 * 44100 * 2, tail.GetRange(0, 44100 * 2));

            // Back from the end to a part no cached block holds.
            model.Seek(AudioPosition.CreateTimePos(AudioPosition.PositionType.Absolute, 1));
            var back = Read(downMix, 100000);
            // 100000 is a multiple of the 10000-frame request, so the count is exact.
            Assert.Equal(100000 * 2, back.Count);
            AssertSame(samples, 44100 * 2, back);
        }

        [Fact]
        public void TensorFlowModelStreamInitFailsWithTheModelsError()
        {
            var stream = new TensorFlowModelStream();
            Assert.False(stream.Init(Wrapper(Path.Combine(TestWav.Dir, "missing.onnx")), false));
            Assert.Equal("Error reading model", stream.errorStr);
            // A wrapper set to 48 kHz does not match the 44.1 kHz source, which fails Init with
            // this message.
            Assert.False(stream.Init(Wrapper(sampleRate: 48000), false));
            Assert.Equal("model samplerate != src Sample Rate", stream.errorStr);
        }

        /// <summary>A channel-first model that saturates: stem k of its output is the input, clipped to [-1, 1], times StemGains[k].</summary>
        class ChannelFirstModel : ITensorFlowModelWrapper
        {
            public bool Initialized => true;
            public bool FitCalled => false;
            public int InputChannels => 2;
            public int OutputChannels => 8;
            public string errorMessage => "";
            public TensorFormat_1D_Enum TensorFormat => TensorFormat_1D_Enum.NCW;
            public int DataSampleRate => 44100;
            public int DataLengthSamples => 196608;
            public int DataTrimSize => -1;
            public bool Init(string modelPath = "") => true;
            public bool Fit(float[] inputTensor) => true;
            public bool IsReady() => true;
            /// <summary>
            /// Run writes into outputTensor, which must already hold 8 × 196608 floats.
            /// </summary>
            public bool Run_wLock(float[] inputTensor, ref float[] outputTensor) => Run(inputTensor, ref outputTensor);

            public bool Run(float[] inputTensor, ref float[] outputTensor)
            {
                int n = DataLengthSamples;
                for (int c = 0; c < 8; c++)
                    for (int i = 0; i < n; i++)
                        outputTensor[c * n + i] = Math.Max(-1f, Math.Min(1f, inputTensor[c % 2 * n + i])) * StemGains[c / 2];
                return true;
            }
        }

        [Fact]
        public void TensorFlowModelStreamConvertsChannelFirstTensors()
        {
            // The right channel is minus half the left. If the two channels were swapped or mixed
            // up in the layout conversion, the comparison would fail.
            var samples = TestWav.Sine(441, 250000).Select((s, i) => i % 2 == 0 ? s : -s / 2).ToArray();
            var (_, _, downMix) = Chain("ncw.wav", 0, new ChannelFirstModel(), samples);
            downMix.ChannelLevel[0] = 0;
            // With stem 0 muted, the expected output is 0.6 of the input.
            AssertSame(samples.Select(s => s * 0.6f).ToArray(), 0, Read(downMix, 200000));
        }
    }
}
