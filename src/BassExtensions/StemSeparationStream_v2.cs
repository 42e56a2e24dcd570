using AIStreamEngine.DataFlow;
using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace AIStreamEngine.BassExtensions
{
    /// <summary>
    /// Exposes the parent AudioStream to BASS as a push-less callback stream: BASS pulls
    /// interleaved stereo 32-bit float at 44100 Hz through _streamProc, and seeking is forwarded to
    /// the source.
    /// </summary>
    public class StemSeparationStream_v2
    {
        private const int BASS_SAMPLE_FLOAT = 256;
        /// <summary>
        /// BASS reads this high bit ORed into a returned byte count as "this is the last block";
        /// returned alone it ends the stream with no data.
        /// </summary>
        private const int BASS_STREAMPROC_END = int.MinValue;

        // This is the callback function that BASS will use
        private delegate int StreamProc(int handle, IntPtr buffer, int length, IntPtr user);

        // Native BASS function to create the stream
        [DllImport("bass.dll", EntryPoint = "BASS_StreamCreate")]
        private static extern int BASS_StreamCreate(int freq, int chans, int flags, StreamProc proc, IntPtr user);

        // Keep track of the callback to prevent garbage collection
        private StreamProc _streamProcCallback;

        private AudioStream _parentStream;
        private int _streamHandle;

        public int streamHandle
        {
            get
            {
                return _streamHandle;
            }
        }

        // Define sample rate and number of channels
        int sampleRate = 44100;
        int channelCount = 2;
        int maxRequestLength = 10000;

        public StemSeparationStream_v2(AudioStream parentStream)
        {
            _parentStream = parentStream;
            // The delegate is stored in a field so the GC keeps it alive while native code still
            // holds the function pointer.
            _streamProcCallback = _streamProc;
            // Create the callback stream
            _streamHandle = BASS_StreamCreate(this.sampleRate, this.channelCount, BASS_SAMPLE_FLOAT, _streamProcCallback, IntPtr.Zero);

            if (_streamHandle == 0)
            {
                int errorCode = Bass.ErrorGetCode();
                throw new Exception(string.Format("BASS_StreamCreate failed with error code: {0}", errorCode));
            }
        }

        // The main callback function that BASS will call to request audio data
        private int _streamProc(int handle, IntPtr bassbuffer, int length, IntPtr user)
        {
            //make sure block length is a multiple of 4 bytes which accounts for muliple of 2 for stereo
            AudioStream.BufferRequestData bufferRequest = new AudioStream.BufferRequestData();
            // Bytes are converted to stereo frames of 8 bytes, then capped at maxRequestLength
            // frames. For example, 88200 bytes gives 11025 frames, capped to 10000.
            bufferRequest.minLengthSamples = Math.Min(length / (sizeof(float) * 2), maxRequestLength);
            AudioStream.AudioBuffer currentBuffer = _parentStream.GetNextBuffer(bufferRequest);


            if (currentBuffer.isValid())
            {
                // The byte count is recalculated from what the source actually returned, which may
                // be fewer frames than BASS asked for.
                length = currentBuffer.Length * (sizeof(float) * 2);
                Marshal.Copy(currentBuffer.floatData, 0, bassbuffer, currentBuffer.floatData.Length);

                if (currentBuffer.Result == AudioStream.AudioBuffer.ResultEnum.EndOfFile)
                {
                    // Data and the end flag are returned together, so the last partial block is
                    // still played.
                    length |= BASS_STREAMPROC_END;
                }

                return length;
            }
            else if (currentBuffer.Result == AudioStream.AudioBuffer.ResultEnum.EndOfFile)
            {
                return BASS_STREAMPROC_END;
            }
            else
            {
                //failure to retrieve data due to new thread requests
                //zero signals that it will take time before new data is ready
                //but do not wish to stop playback or signal the end of the stream
                return 0;
            }
        }

        public void Seek(long newSamplePos)
        {
            // newSamplePos is in stereo frames, taken as an absolute position in the parent
            // stream.
            _parentStream.Seek(AudioStream.AudioPosition.CreateSamplePos(AudioStream.AudioPosition.PositionType.Absolute, newSamplePos));
        }
    }
}
