/*
 * Reads WAV files written by TestWav through GFWavReader, WavStream and AudioFileStream.
 * GFWavReader is checked with 16-bit, 8-bit mono, float and extensible files, with its channel
 * selections and with a non-WAVE file. WavStream is checked for end-of-file buffers, seeks and
 * refusing another rate. AudioFileStream is checked for resampling to 44.1 kHz stereo.
 * FloatComparer lets sequence asserts allow for integer quantisation.
 */
using System.IO;
using AIStreamEngine.DataFlow;
using AIStreamEngine.DataFlow.Media;
using Xunit;
using static AIStreamEngine.DataFlow.AudioStream;

namespace AIStreamEngine.Tests
{
    public class MediaTests
    {
        [Fact]
        public void GFWavReaderLoadsPcmAndFloatFiles()
        {
            var stereo16 = new GFWavReader();
            // Four floats in stereo make two frames, which GetDataLengthSamples counts.
            Assert.True(stereo16.LoadFile(TestWav.Write("pcm16.wav", new[] { 0.5f, -0.25f, 0.25f, 0.75f }, bits: 16, format: 1)));
            Assert.Equal(2, stereo16.GetDataLengthSamples());
            // The channel names are matched without regard to case ("l", "R"). "mix" averages the
            // channels: (0.5 - 0.25) / 2 = 0.125 and (0.25 + 0.75) / 2 = 0.5.
            Assert.Equal(new[] { 0.5f, 0.25f }, stereo16.GetMonoData("l"), new FloatComparer(1e-3));
            Assert.Equal(new[] { -0.25f, 0.75f }, stereo16.GetMonoData("R"), new FloatComparer(1e-3));
            Assert.Equal(new[] { 0.125f, 0.5f }, stereo16.GetMonoData("mix"), new FloatComparer(1e-3));
            // The 2D array is indexed [frame, channel], so [1, 1] is frame 1's right sample, 0.75.
            Assert.Equal(0.75f, stereo16.GetStereoData_2D()[1, 1], 3);
            Assert.Equal(new[] { 0.5f, -0.25f, 0.25f, 0.75f }, stereo16.GetStereoData_1D(), new FloatComparer(1e-3));

            var mono8 = new GFWavReader();
            Assert.True(mono8.LoadFile(TestWav.Write("pcm8.wav", new[] { 0f, 1f, -1f }, channels: 1, bits: 8, format: 1)));
            // Each 8-bit mono sample must come back at ±127/128 for full scale and be copied into
            // both channels of the stereo output.
            Assert.Equal(new[] { 0f, 0f, 127 / 128f, 127 / 128f, -127 / 128f, -127 / 128f }, mono8.GetStereoData_1D(), new FloatComparer(1e-6));
            Assert.Equal(-127 / 128f, mono8.GetStereoData_2D()[2, 1]);

            var float32 = new GFWavReader();
            Assert.True(float32.LoadFile(TestWav.Write("float.wav", new[] { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f })));
            // Six floats are three stereo frames. Float data must come back exactly, with no
            // tolerance.
            Assert.Equal(3, float32.GetDataLengthSamples());
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f }, float32.GetStereoData_1D());

            var extensible = new GFWavReader();
            // A WAVE_FORMAT_EXTENSIBLE header must read the same as plain PCM.
            Assert.True(extensible.LoadFile(TestWav.Write("extensible.wav", new[] { 0.5f, -0.25f }, bits: 16, format: 1, extensible: true)));
            Assert.Equal(new[] { 0.5f, -0.25f }, extensible.GetStereoData_1D(), new FloatComparer(1e-3));
        }

        [Fact]
        public void GFWavReaderRefusesAFileThatIsNotRiffWave()
        {
            string path = Path.Combine(TestWav.Dir, "not-a-wave.wav");
            File.WriteAllText(path, "this is a text file, not a RIFF/WAVE one");
            var reader = new GFWavReader();
            Assert.False(reader.LoadFile(path));
            // The test expects this exact message text.
            Assert.Equal("File is not a WAVE sound file", reader.GetErrorMessage());
        }

        [Fact]
        public void WavStreamReadsToTheEndAndSeeks()
        {
            var samples = TestWav.Sine(440, 1000);
            var wav = new WavStream();
            Assert.True(wav.LoadWavFile(TestWav.Write("wavstream.wav", samples)));
            Assert.Equal(1000, wav.GetStreamLength().SamplePos);

            // 1000 frames in 600-frame requests: the first request returns a full Success buffer.
            // The second returns the remaining 400 frames marked EndOfFile, and a third returns
            // EndOfFile with no data, which is invalid.
            Assert.Equal(AudioBuffer.ResultEnum.Success, wav.GetNextBuffer(new BufferRequestData(600)).Result);
            var last = wav.GetNextBuffer(new BufferRequestData(600));
            Assert.Equal(AudioBuffer.ResultEnum.EndOfFile, last.Result);
            Assert.Equal(400, last.Length);
            // Float 1200 is frame 600's left sample, where the second buffer starts.
            Assert.Equal(samples[1200], last.floatData[0]);
            var end = wav.GetNextBuffer(new BufferRequestData(600));
            Assert.Equal(AudioBuffer.ResultEnum.EndOfFile, end.Result);
            Assert.False(end.isValid());

            // Seek returns the new position. A relative -50 from 100 gives 50, and 0.01 s × 44100
            // gives frame 441, whose first float is at index 882.
            Assert.Equal(100, wav.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, 100)).SamplePos);
            Assert.Equal(50, wav.Seek(AudioPosition.CreateSamplePos(AudioPosition.PositionType.Relative, -50)).SamplePos);
            Assert.Equal(441, wav.Seek(AudioPosition.CreateTimePos(AudioPosition.PositionType.Absolute, 0.01f)).SamplePos);
            Assert.Equal(samples[882], wav.GetNextBuffer(new BufferRequestData(10)).floatData[0]);
        }

        [Fact]
        public void WavStreamRefusesAnotherSampleRate()
        {
            var wav = new WavStream();
            // A 48 kHz file is refused rather than resampled, and Valid stays false.
            Assert.False(wav.LoadWavFile(TestWav.Write("48k.wav", TestWav.Sine(440, 480, 48000), 48000)));
            Assert.False(wav.Valid);
        }

        [Fact]
        public void AudioFileStreamResamplesToStereo44100()
        {
            var stream = new AudioFileStream();
            Assert.True(stream.LoadAudioFile(TestWav.Write("22k-mono.wav", TestWav.Sine(440, 22050, 22050, 1), 22050, 1, 16, 1)));
            // One second of 22.05 kHz mono should give about 44100 frames once resampled.
            Assert.InRange(stream.GetStreamLength().SamplePos, 44000, 44200);
            var buffer = stream.GetNextBuffer(new BufferRequestData(4410));
            Assert.Equal(2, buffer.format.Channels);
            Assert.Equal(buffer.floatData[2000], buffer.floatData[2001]);
            // The expected range fits the RMS of a half-scale sine, about 0.354.
            Assert.InRange(TestWav.Rms(buffer.floatData, 400), 0.3, 0.4);

            // A missing file gives false here, while BassFileStream throws.
            Assert.False(new AudioFileStream().LoadAudioFile(Path.Combine(TestWav.Dir, "missing.wav")));
        }
    }

    class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
    {
        readonly double _tolerance;
        public FloatComparer(double tolerance) { _tolerance = tolerance; }
        public bool Equals(float a, float b) => System.Math.Abs(a - b) <= _tolerance;
        /// <summary>
        /// Values within the tolerance must hash alike, which only a constant hash guarantees.
        /// </summary>
        public int GetHashCode(float f) => 0;
    }
}
