/*
 * Decodes an audio file through BASS as 32-bit float data and serves it as a stereo stream at
 * 44100 Hz. The constructor opens a decode-only channel, records the file's own rate and channel
 * count, and derives _ratio and a length in output frames. GetNextBuffer and Seek both map
 * _samplePos, counted in output frames, to a byte offset in the source through that ratio. Each
 * block that is read is widened to stereo if needed and then linearly resampled by ConvertBuffer.
 * EOF is set when a read falls through every result branch, and only Seek clears it.
 */
using AIStreamEngine;
using AIStreamEngine.BassExtensions;
using System;
using System.Linq;
using System.IO;

namespace AIStreamEngine.DataFlow.Media
{
    public class BassFileStream : AudioStream, IMediaFileProperties
    {

        int desired_SampleRate = 44100;
        int desired_channels = 2;
        int _sampleRate;
        int _channels;
        /// <summary>
        /// Source rate over output rate: 48000 Hz gives about 1.0884, and 44100 Hz gives 1.
        /// </summary>
        float _ratio = 1.0f;
        /// <summary>
        /// Position in output frames, where one frame is one sample per channel at 44100 Hz.
        /// </summary>
        long _samplePos;
        long _length; //in samples

        int handle;
        bool EOF;
        string _filePath;
        public BassFileStream(string FilePath)
        {
            _streamType = StreamTypeEnum.DataSource;

            if (!File.Exists(FilePath)) {
                throw new ArgumentException("File does not exist " + FilePath );
            }


            handle = Bass.StreamCreateFile(false, FilePath, 0, 0, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE);
            if (handle == 0) {
                throw new ArgumentException("Error loading file");
            }

            Bass.BASS_CHANNELINFO info = new Bass.BASS_CHANNELINFO();
            Bass.ChannelGetInfo(handle, ref info);

            _sampleRate = info.freq;
            _channels = info.chans;

            // Mono and stereo sources pass; more channels are refused.
            if (_channels > 2) {
                throw new Exception("Source number of channels not supported: " + _channels.ToString());
            }

            _ratio = (float)_sampleRate / desired_SampleRate;
            // Worked example for 10 s of 48000 Hz stereo: 3,840,000 bytes / (2 × 4) = 480,000
            // source frames, and / 1.0884 gives about 441,000 output frames.
            _length = Bass.ChannelGetLength(handle);
            _length = _length / (info.chans * 4); //full sample length (float/32bit = 4bytes)
            _length = (long) (_length / _ratio);
            _filePath = FilePath;
        }

        /// <summary>
        /// Frees the BASS handle, also when the constructor refused the file after opening it.
        /// </summary>
        ~BassFileStream()
        {
            Bass.StreamFree(handle);
        }

        public override AudioBuffer GetNextBuffer(BufferRequestData requestData)
        {
            // The request is in output frames and is scaled to source floats; 1024 frames from a
            // 48000 Hz stereo file gives 1024 × 1.0884 × 2, about 2229 floats or 8916 bytes.
            int len = (int) (requestData.minLengthSamples * _ratio * _channels);
            int byteCount = len * 4;
            long samplePosBytePos = (long) (_samplePos * _ratio * _channels * 4);
            // The position is set before every read, so each buffer starts at _samplePos whatever
            // position the channel had before.
            Bass.ChannelSetPosition(handle, samplePosBytePos);

            if (!EOF) {
                float[] sourceData = new float[len];
                // ChannelGetData returns a byte count, or -1 on error; a short read is the end of
                // the file: only what was read goes on, flagged EndOfFile as WavStream does.
                int gottenBytes = Bass.ChannelGetData(handle, sourceData, byteCount);

                AudioFormat format = new AudioFormat(AudioFormat.AudioFormatType.float32, desired_SampleRate, desired_channels);
                AudioPosition position = new AudioPosition();
                position.Type = AudioPosition.PositionType.Absolute;
                position.SamplePos = _samplePos;

                AudioBuffer result = new AudioBuffer();
                result.format = format;
                result.SourcePosition = position;

                if (gottenBytes >= 0) {
                    // len is rounded down to whole frames here: with len 2229 for stereo, a read
                    // of 2228 floats still counts as full.
                    bool shortRead = gottenBytes / 4 < len / _channels * _channels;
                    // The array is trimmed so ConvertBuffer sees only the floats that were
                    // actually read.
                    if (shortRead) Array.Resize(ref sourceData, gottenBytes / 4);
                    result.floatData = ConvertBuffer(sourceData);
                    result.Result = shortRead ? AudioBuffer.ResultEnum.EndOfFile : AudioBuffer.ResultEnum.Success;

                    // Bytes become source frames and then output frames: 8912 bytes of stereo at
                    // 48000 Hz is 1114 frames, and / 1.0884 gives about 1023.
                    _samplePos += (int)((gottenBytes / (_channels*4))/_ratio);
                    return result;
                }
                else
                {
                    var errorCode = Bass.ErrorGetCode();
                    // _samplePos is not advanced here, so the next request reads again from the
                    // same place.
                    if (errorCode == (int)Bass.BASSError.BASS_ERROR_BUFFER) {
                        result.Result = AudioBuffer.ResultEnum.WaitingForRequest;
                        return result; // waiting for available memory in buffer to load next samples
                    }
                    else if (errorCode == (int)Bass.BASSError.BASS_ERROR_ENDED) {
                        return new AudioBuffer(AudioBuffer.ResultEnum.EndOfFile);
                    }
                }
            }
            // Any other error, or a call after EOF was set, ends the stream until Seek runs.
            EOF = true;
            
            return new AudioBuffer(AudioBuffer.ResultEnum.EndOfFile);
        }
        /// <summary>
        /// A SamplePos of -1 means "use TimePos in seconds"; a relative seek adds to the current
        /// position. The result is clamped to [0, _length].
        /// </summary>
        public override AudioPosition Seek(AudioPosition audioPosition)
        {
            EOF = false;
            long absNewPosition = 0;
            long relativeSeekValue = 0;

            if (audioPosition.SamplePos != -1)
            {
                relativeSeekValue = audioPosition.SamplePos;
            }
            else
            {
                // Seconds times 44100 gives output frames; 2.5 s is 110250.
                relativeSeekValue = (long) (audioPosition.TimePos * desired_SampleRate);
            }

            if (audioPosition.Type == AudioPosition.PositionType.Absolute)
            {
                absNewPosition = relativeSeekValue;
            }
            else
            {
                absNewPosition = _samplePos + relativeSeekValue;
            }

            // Example: a relative -100000 from 50000 clamps to 0, and an absolute value past the
            // end clamps to _length; the byte offset then uses the same mapping as GetNextBuffer.
            _samplePos = Math.Max(Math.Min(absNewPosition, _length), 0);
            long samplePosBytePos = (long) (_samplePos * _channels * _ratio * 4);
            Bass.ChannelSetPosition(handle, samplePosBytePos);

            return GetCurrentPosition();
        }

        public override AudioPosition GetCurrentPosition()
        {
            AudioPosition position = new AudioPosition();
            position.SamplePos = _samplePos;
            // TimePos is based on the output rate, so 44100 frames is 1.0 s whatever the file's
            // own rate.
            position.TimePos = (float)position.SamplePos / desired_SampleRate;
            position.Type = AudioPosition.PositionType.Absolute;
            return position;
        }

        public override AudioPosition GetStreamLength()
        {
            AudioPosition position = new AudioPosition();
            position.SamplePos = _length;
            position.TimePos = (float)position.SamplePos / desired_SampleRate;
            position.Type = AudioPosition.PositionType.Absolute;
            return position;
        }
        public override void SetParentStream(AudioStream audioStream)
        {
            // A file source reads from its own handle and takes no upstream stream.
            throw new Exception("SetParentStream not valid in WavStream");
        }

        float[] ConvertBuffer(float[] srcBuffer) {
            // Channels are widened first, so the resampler always receives interleaved stereo.
            if (_channels != desired_channels) {
                if (desired_channels != 2) {
                    throw new Exception("Only stereo output supported.");
                }
                srcBuffer = _convertToStereo(srcBuffer, _channels);
            }

            if (_sampleRate != desired_SampleRate)
            {
                srcBuffer = _convertSampleRate(srcBuffer, _sampleRate, desired_SampleRate, desired_channels);
            }
            
            return srcBuffer;
        }
        float[] _convertToStereo(float[] srcBuffer, int srcChannels) {
            // Trailing floats that do not make up a whole frame are dropped.
            int sampleCount = srcBuffer.Length / srcChannels;
            float[] stereoBuffer = new float[sampleCount * 2];

            if (srcChannels == 1)
            {
                for (int i = 0; i < sampleCount; i++)
                {
                    stereoBuffer[i * 2] = srcBuffer[i];      // Canale L
                    stereoBuffer[i * 2 + 1] = srcBuffer[i];  // Canale R
                }
            }
            else // 2 canali o più: prendiamo solo i primi 2
            {
                // Only the first two channels of each frame are kept.
                for (int i = 0; i < sampleCount; i++)
                {
                    float left = srcBuffer[i * srcChannels];
                    float right = srcBuffer[i * srcChannels + 1];
                    stereoBuffer[i * 2] = left;
                    stereoBuffer[i * 2 + 1] = right;
                }
            }

            return stereoBuffer;
        }
        float[] _convertSampleRate(float[] srcBuffer, int srcSampleRate, int dstSampleRate, int channels)
        {
            if (srcSampleRate == dstSampleRate)
            {
                return srcBuffer;
            }

            // This ratio is output over source, the inverse of _ratio; 48000 to 44100 gives
            // 0.91875.
            float ratio = (float)dstSampleRate / srcSampleRate;
            int srcSampleCount = srcBuffer.Length / channels;
            // 1114 source frames × 0.91875 is about 1023.5, which truncates to 1023 output frames.
            int dstSampleCount = (int)(srcSampleCount * ratio);

            float[] dstBuffer = new float[dstSampleCount * channels];

            for (int i = 0; i < dstSampleCount; i++)
            {
                // Output frame i maps back to source position i / ratio; i = 10 gives about
                // 10.884, which blends frames 10 and 11 with a weight of 0.884 on frame 11.
                float srcIndexFloat = i / ratio;
                int srcIndex = (int)srcIndexFloat;
                float fraction = srcIndexFloat - srcIndex;

                for (int ch = 0; ch < channels; ch++)
                {
                    float sample0 = srcBuffer[srcIndex * channels + ch];
                    // The last source frame has no successor in this buffer, so it is repeated;
                    // nothing is carried over between buffers.
                    float sample1 = (srcIndex + 1 < srcSampleCount) ? srcBuffer[(srcIndex + 1) * channels + ch] : sample0;
                    dstBuffer[i * channels + ch] = sample0 + fraction * (sample1 - sample0);
                }
            }

            return dstBuffer;
        }

        public string FilePath 
        {
            get { return _filePath; }
        }
    }
}
