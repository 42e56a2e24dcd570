/*
 * Serves an audio file that is decoded in full into one interleaved stereo float array at 44100
 * Hz, as a source stream with no parent. LoadAudioFile must succeed before GetNextBuffer, Seek or
 * GetStreamLength are called, since they all read pcmStereo. Reads advance _samplePos; Seek sets
 * it, clamped to the file length.
 */
using System;
using WaveUtil;

namespace AIStreamEngine.DataFlow.Media
{
    public class AudioFileStream : AudioStream, IMediaFileProperties
    {
        float[] pcmStereo;
        bool valid;
        string errorMessage;


        public bool Valid { get => valid; }
        string _filePath;
        public string FilePath { get => _filePath; }

        long _samplePos;
        int sampleRate = 44100;

        public AudioFileStream()
        {
            format = new AudioFormat(AudioFormat.AudioFormatType.float32, sampleRate, 2);
            this._streamType = StreamTypeEnum.DataSource;
            this.errorMessage = string.Empty;
        }

        /// <summary>
        /// On failure Valid becomes false but earlier samples and the earlier path are kept.
        /// errorMessage is left empty.
        /// </summary>
        public bool LoadAudioFile(string audioFilePath)
        {
            this.errorMessage = "";
            this.valid = false;

            float[] pcmStereo = AudioFileReader.GetAudioFileSamples(audioFilePath,sampleRate,2, 0, 1000000, 0);
            if (pcmStereo != null)
            {
                this.pcmStereo = pcmStereo;
                this.valid = true;
                _samplePos = 0;
                this._filePath = audioFilePath;
                return true;
            }
            return false;
        }

        public override AudioBuffer GetNextBuffer(BufferRequestData requestData)
        {
            // At most the requested number of frames is returned, fewer near the end of the file.
            int requestLength = requestData.minLengthSamples;

            // Frames left = floats / 2 - position. Example: 5000 frames left and 4096 requested
            // gives 4096 frames.
            int desiredLength = (int)Math.Min(this.pcmStereo.GetLength(0) / 2 - this._samplePos, requestLength);

            if (desiredLength > 0)
            {
                float[] stereoData = new float[desiredLength * 2];
                Buffer.BlockCopy(pcmStereo, (int)this._samplePos * 2 * 4, stereoData, 0, desiredLength * 2 * 4);
                AudioFormat audioFormat = new AudioFormat(AudioFormat.AudioFormatType.float32, sampleRate, 2);
                AudioPosition audioPosition = new AudioPosition();
                audioPosition.Type = AudioPosition.PositionType.Absolute;
                audioPosition.SamplePos = this._samplePos;

                AudioBuffer audioBuffer = new AudioBuffer();
                audioBuffer.format = audioFormat;
                audioBuffer.SourcePosition = audioPosition;
                audioBuffer.floatData = stereoData;
                audioBuffer.Result = AudioBuffer.ResultEnum.Success;

                _samplePos += desiredLength;

                // Example: 1000 frames left and 4096 requested gives 1000 frames with EndOfFile.
                // The following call returns EndOfFile with no data.
                if (desiredLength < requestLength)
                {
                    // EOF is reported, but the remaining data is still returned
                    audioBuffer.Result = AudioBuffer.ResultEnum.EndOfFile;
                }
                return audioBuffer;
            }
            else
            {
                return new AudioBuffer(AudioBuffer.ResultEnum.EndOfFile);
            }
        }


        public override AudioPosition Seek(AudioPosition audioPosition)
        {
            long newSamplePos = 0;
            long relativeSampleDelta = 0;

            // A SamplePos of -1 means the position is given as time, which is converted to frames
            // at the file's sample rate.
            if (audioPosition.SamplePos != -1)
            {
                relativeSampleDelta = audioPosition.SamplePos;
            }
            else
            {
                relativeSampleDelta = (long)(audioPosition.TimePos * this.sampleRate);
            }


            if (audioPosition.Type == AudioPosition.PositionType.Absolute)
            {
                newSamplePos = relativeSampleDelta;
            }
            else
            {
                newSamplePos = this._samplePos + relativeSampleDelta;
            }

            // Clamped to [0, frame count], so a seek to the very end leaves no data to read.
            this._samplePos = Math.Max(Math.Min(newSamplePos, this.pcmStereo.GetLength(0) / 2), 0);

            return this.GetCurrentPosition();
        }

        public override AudioPosition GetCurrentPosition()
        {
            AudioPosition audioPosition = new AudioPosition();
            audioPosition.SamplePos = this._samplePos;
            audioPosition.TimePos = (float)audioPosition.SamplePos / sampleRate;
            audioPosition.Type = AudioPosition.PositionType.Absolute;

            return audioPosition;
        }


        /// <summary>
        /// Length in frames: two floats per stereo frame.
        /// </summary>
        public override AudioPosition GetStreamLength()
        {
            AudioPosition audioPosition = new AudioPosition();
            audioPosition.SamplePos = this.pcmStereo.GetLength(0) / 2;
            audioPosition.TimePos = (float)audioPosition.SamplePos / sampleRate;
            audioPosition.Type = AudioPosition.PositionType.Absolute;

            return audioPosition;
        }

        /// <summary>
        /// A source stream takes no parent.
        /// </summary>
        public override void SetParentStream(AudioStream audioStream)
        {
            throw new Exception("SetParentStream not valid in WavStream");
        }
    }
}
