using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AIStreamEngine.DataFlow;

namespace AIStreamEngine.BassExtensions
{
    /// <summary>
    /// Wraps the parent AudioStream as a user "file" for BASS: a generated 44-byte float WAV header
    /// is served first, followed by the raw interleaved stereo float samples.
    /// </summary>
    public class StemSeparationStream_v1 : IDisposable
    {
        private const int STREAMSYSTEM_DEFAULT = 0;

        private bool _wavHeaderFed = false; // Flag to check if the WAV header has been fed to the stream;
        int _dataLengthSamples = 0;
        int _stream = 0;
        long _readPosBytes = 0; // Current read position in the stream

        byte[] wavheader;

        public delegate void FileCloseProc(IntPtr user); // Declare FileCloseProc delegate    
        public delegate long FileLenProc(IntPtr user); // Declare FileLenProc delegate    
        public delegate int FileReadProc(IntPtr buffer, int length, IntPtr user); // Declare FileReadProc delegate

        public int DataLength
        {
            get { return _dataLengthSamples; }
        }

        // Declare seek callback delegate
        public delegate long FileSeekProc(long offset, IntPtr user);

        [DllImport("bass.dll", EntryPoint = "BASS_StreamCreateFileUser", CharSet = CharSet.Auto)]
        public static extern int BASS_StreamCreateFileUser(int system, int flags, ref BASS_FILEPROCS procs, IntPtr user);

        public struct BASS_FILEPROCS{
            public  FileCloseProc close;
            public  FileLenProc length;
            public  FileReadProc read;
            public  FileSeekProc seek;
        };

        BASS_FILEPROCS fileProcs;

        AudioStream _parentStream;

        private bool disposedValue;

        public int streamHandle
        {
            get
            {
                return _stream;
            }
        }

        int maxRequestLength = 10000;

        public StemSeparationStream_v1(AudioStream parentStream, int bassCreateFlags, int dataLengthSamples )
        {
            if (parentStream == null)
            {
                throw new ArgumentNullException("parentStream missing"); // Ensure parentStream is not null
            }
            _dataLengthSamples = dataLengthSamples;
            // The size of the data chunk in bytes; for example, 44100 stereo frames gives 352800
            // bytes.
            wavheader = CreateWavHeader((long)_dataLengthSamples * (sizeof(float) * 2));//8 bytes per stereo sample
            // BASS keeps calling these delegates for the life of the stream, so they are held in a
            // field.
            fileProcs = new BASS_FILEPROCS()
                {
                    close =  new FileCloseProc(FileCloseCallback),
                    length = new FileLenProc(FileLenCallback),
                    read = new FileReadProc(FileReadCallback),
                    seek = new FileSeekProc(FileSeekCallback)
                };           

            _stream = BASS_StreamCreateFileUser(
                                STREAMSYSTEM_DEFAULT, // System type: default
                                bassCreateFlags, // Flags
                                ref fileProcs,  // File procedures
                                IntPtr.Zero); // User data

            if (_stream == 0)
            {
                throw new Exception("Error creating user file stream");
            }

            // set initial read position
            if (_parentStream == null)
            {
                // This branch is reached only while _parentStream is still unset, so the seek just
                // resets the byte position to 0 and does not touch the source.
                FileSeekCallback(_readPosBytes, IntPtr.Zero); // Seek to the initial position, which is 0
                _parentStream = parentStream;
            }
        }

        // Callback to handle closing of the file stream
        private void FileCloseCallback(IntPtr user)
        {
        }

        // Callback to provide the total file length
        private long FileLenCallback(IntPtr user)
        {
            // The reported length is the data bytes plus the header, computed in long.
            return (long)_dataLengthSamples * (sizeof(float) * 2) + wavheader.Length; // data length plus the 44-byte WAV header
        }

        // Callback to handle reading data from the file
        private int FileReadCallback(IntPtr bassbuffer, int length, IntPtr user)
        {

            // Position 0 means BASS is reading the file start. The whole header has to fit in a
            // single read, so a shorter request gets 0 bytes until a larger buffer is offered.
            if (_readPosBytes == 0)
            {
                if (length < wavheader.Length)
                {
                    return 0;
                }
                Marshal.Copy(wavheader, 0, bassbuffer, wavheader.Length);
                _wavHeaderFed = true;

                // Update the read position
                _readPosBytes += wavheader.Length;
                return wavheader.Length; // Return the number of bytes copied
            }
            else if (_parentStream != null)
            {
                //make sure block length is a multiple of 4 bytes which accounts for muliple of 2 for stereo
                AudioStream.BufferRequestData bufferRequest = new AudioStream.BufferRequestData();
                // Requested bytes are converted to 8-byte stereo frames, capped at
                // maxRequestLength.
                bufferRequest.minLengthSamples = Math.Min(length / (sizeof(float) * 2), maxRequestLength);

                AudioStream.AudioBuffer currentBuffer = _parentStream.GetNextBuffer(bufferRequest);

                if (currentBuffer.isValid())
                {
                    length = currentBuffer.Length * (sizeof(float) * 2);
                    // The copy counts floats, not bytes; it assumes floatData holds exactly Length
                    // frames × 2 channels.
                    Marshal.Copy(currentBuffer.floatData, 0, bassbuffer, currentBuffer.floatData.Length);

                    // Update the read position
                    _readPosBytes += length;
                    return length; // Return the number of bytes copied
                }
                else if (currentBuffer.Result == AudioStream.AudioBuffer.ResultEnum.EndOfFile)
                {
                    // BASS reads -1 from a read callback as end of file.
                    return -1;
                }
                else
                {
                    //failure to retrieve data due to new thread requests
                    //zero signals that it will take time before new data is ready
                    //-1 indicates immediate end of stream
                    return 0;
                }

            }
            else
            {
                // No source attached yet: supply silence
                byte[] buffer = new byte[length];
                Marshal.Copy(buffer, 0, bassbuffer, length);

                _readPosBytes += length;

                return length; // Return the number of bytes requested   
            }            
        }

        // Callback to handle seeking within the stream
        private long FileSeekCallback(long offset, IntPtr user)
        {
            // The offset is a byte position in the virtual WAV file, header included.
            _readPosBytes = offset; // Update the read position to the new offset
            if (_parentStream != null)
            {
                // the audio data starts after the WAV header
                long newTrackPos = Math.Max(_readPosBytes - wavheader.Length, 0);
                _parentStream.Seek(AudioStream.AudioPosition.CreateSamplePos(
                    AudioStream.AudioPosition.PositionType.Absolute,
                    newTrackPos/ (sizeof(float) * 2) 
                    ));
            }
            return 1; // Signal success
        }

        /// <summary>
        /// Builds a 44-byte RIFF/WAVE header for IEEE float stereo at 44100 Hz. dataSize is the
        /// length of the data chunk in bytes, written as the header's unsigned 32-bit size.
        /// </summary>
        public static byte[] CreateWavHeader(long dataSize)
        {
            // 32-bit float WAV constants
            int sampleRate = 44100;       // Hz
            short numChannels = 2;        // stereo
            short bitsPerSample = 32;    
            short audioFormat = 3;        // 1 = PCM, 3 = float

            // Derived fields
            int byteRate = sampleRate * numChannels * (bitsPerSample / 8);
            short blockAlign = (short)(numChannels * (bitsPerSample / 8));
            // The RIFF size excludes the 8-byte "RIFF" id and size field: 4 bytes for "WAVE", a
            // 24-byte fmt chunk, and the 8-byte data chunk header, giving 36.
            uint chunkSize = (uint)(36 + dataSize); // Total file size - 8 bytes

            using (var ms = new MemoryStream(44))
            using (var writer = new BinaryWriter(ms, Encoding.ASCII))
            {
                // RIFF header
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); // ChunkID
                writer.Write(chunkSize);                      // ChunkSize
                writer.Write(Encoding.ASCII.GetBytes("WAVE")); // Format

                // fmt subchunk
                writer.Write(Encoding.ASCII.GetBytes("fmt ")); // Subchunk1ID
                writer.Write(16);                           // Subchunk1Size = 16
                writer.Write(audioFormat);                     // AudioFormat = 3 (IEEE float)
                writer.Write(numChannels);                     // NumChannels
                writer.Write(sampleRate);                      // SampleRate
                writer.Write(byteRate);                        // ByteRate
                writer.Write(blockAlign);                      // BlockAlign
                writer.Write(bitsPerSample);                      // BitsPerSample

                // data subchunk
                writer.Write(Encoding.ASCII.GetBytes("data"));  // Subchunk2ID
                writer.Write((uint)dataSize);                      // Subchunk2Size

                return ms.ToArray();
            }
        }



        /// <summary>
        /// Frees the BASS stream only once, whether reached through Dispose or the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Bass.StreamFree(_stream); // Free the stream    
                disposedValue = true;
            }
        }

        ~StemSeparationStream_v1()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
