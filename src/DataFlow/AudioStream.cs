/*
 * Defines the base of a pull-based audio pipeline, where each stream holds a parent and produces
 * AudioBuffers on demand through GetNextBuffer. Derived stages override GetNextBuffer to pull from
 * the parent and transform the result. The nested types carry the data: AudioFormat gives sample
 * type, rate and channel count; AudioBuffer holds interleaved int16 or float32 samples with a
 * result code; AudioPosition places a point in samples or seconds. Parents are linked with
 * SetParentStream before pulling, and GetParentDataSource climbs that chain to the nearest
 * DataSource.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AIStreamEngine.DataFlow
{    
    /// <summary>
    /// Generic class for ouput streams. base for Readers, and wrappers for processing functions
    /// </summary>
    public class AudioStream
    {        
        /// <summary>
        /// Format of the stream
        /// The format is decided at the generation of the VBuffer, and can not be changed by calling clients.
        /// </summary>
        protected AudioFormat format;

        /// <summary>
        /// The status of the stream.
        /// </summary>
        protected StreamStatus curStatus;
        
        protected bool _flag_cancelLastRequest;

        protected BufferRequestData _lastRequest;
        /// <summary>
        /// The current VBuffer being generated
        /// </summary>
        protected BufferRequestData _processingRequest;

        protected AudioStream _parentStream;
        /// <summary>
        /// Defaults to Intermediate (0); only a parent whose type is DataSource ends the walk in
        /// GetParentDataSource.
        /// </summary>
        protected StreamTypeEnum _streamType;

        /// <summary>
        /// Handed out only as a clone through Properties, so changing Allows_Seek on the returned
        /// copy leaves this stream's value as it was.
        /// </summary>
        private AudioProperties _properties = new AudioProperties();

        /// <summary>
        /// Returns the curent stream properties
        /// </summary>
        public AudioProperties Properties => (AudioProperties)_properties.Clone();
        public StreamTypeEnum StreamType => _streamType;

        #region interface functions
        public enum StreamStatus
        {
            None=0x0,
            Processing=0x1
        }
        public enum StreamTypeEnum
        {
            Intermediate = 0,
            DataSource = 1,
        }
        public class AudioProperties : ICloneable
        {
            public bool Allows_Seek = true;

            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
        public class AudioPosition : ICloneable
        {
            public long SamplePos = -1;
            public float TimePos = -1;//if TimePos is not -1, it is used instead of SamplePos

            public int SampleRate = 44100;//used when SamplePos is used

            public PositionType Type;

            /// <summary>
            /// A set TimePos is multiplied by the caller's rate and rounded, so 1.5 s at 48000
            /// gives 72000. Otherwise SamplePos is scaled by callerRate / SampleRate and truncated,
            /// so 1000 samples at 22050 asked for at 44100 give 2000.
            /// </summary>
            public long GetSamplePos(int callerSampleRate)
            {
                double k = (float)callerSampleRate / SampleRate;
                if (TimePos != -1)
                {
                    return (long)Math.Round(TimePos * callerSampleRate);
                }
                else
                    return (long)(SamplePos * k);
            }
            /// <summary>
            /// Returns TimePos when set, else SamplePos / SampleRate; 22050 samples at the default
            /// 44100 give 0.5 s.
            /// </summary>
            public float GetTimePos()
            {
                if (TimePos != -1)
                {
                    return TimePos;
                }
                else
                    return (float)SamplePos / SampleRate;
            }

            public enum PositionType
            {
                Relative, Absolute
            }
            /// <summary>
            /// SampleRate stays at 44100 and TimePos at -1, so a caller at another rate must set
            /// SampleRate for GetSamplePos to scale from it.
            /// </summary>
            public static AudioPosition CreateSamplePos(PositionType type, long SamplePos)
            {
                AudioPosition ap = new AudioPosition()
                {
                    Type = type,
                    SamplePos = SamplePos
                };
                return ap;
            }
            public static AudioPosition CreateTimePos(PositionType type, float TimePos)
            {
                AudioPosition ap = new AudioPosition()
                {
                    Type = type,
                    TimePos = TimePos,
                };
                return ap;
            }

            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
        public class AudioBuffer : ICloneable
        {
            /// <summary>
            /// The three request codes 0x402, 0x404 and 0x408 all carry the 0x400
            /// DataAvailable_Mask bit, while EndOfFile 0x800 lies outside it.
            /// </summary>
            public enum ResultEnum
            {
                Success = -1,
                Error = 0,
                DataAvailable_Mask = 0x0400,
                CancelledByNewRequest = 0x0400 + 2,
                StartedNewRequest = 0x0400 + 4,
                WaitingForRequest = 0x0400 + 8,
                EndOfFile = 0x0800,
            }
            public enum FlagsEnum
            {
                None = 0,
                EOF = 2
            }
            public FlagsEnum Flags;
            public short[] intData;
            public float[] floatData;
            /// <summary>
            /// Format of the current audio buffer. Used only when the buffer is duplicated and sent downstream
            /// </summary>
            public AudioFormat format;

            public AudioPosition SourcePosition;

            public ResultEnum Result;

            /// <summary>
            /// A last partial buffer still counts as usable: EndOfFile passes when frames remain,
            /// an empty EndOfFile and every code but Success are rejected.
            /// </summary>
            public bool isValid()
            {
                if (Result == ResultEnum.EndOfFile && Length!=0)
                    return true;
                return (Result == ResultEnum.Success);
            }

            /// <summary>
            /// Result stays at its default 0, which is Error, so isValid is false until Result is
            /// set.
            /// </summary>
            public AudioBuffer()
            {
            }

            public AudioBuffer(ResultEnum result)
            {
                Result = result;
            }
            public object Clone()
            {
                // Arrays, format and position are cloned, so the copy can be edited without
                // touching the source buffer.
                AudioBuffer n = (AudioBuffer)this.MemberwiseClone();
                n.intData = intData?.Clone() as short[];
                n.floatData = floatData?.Clone() as float[];
                n.format = format?.Clone() as AudioFormat;
                n.SourcePosition = SourcePosition?.Clone() as AudioPosition;
                return n;
            }
            /// <summary>
            /// The original and the copy share arrays, format and position, so a write through
            /// either shows in both.
            /// </summary>
            public AudioBuffer ShallowCopy()
            {
                return (AudioBuffer)MemberwiseClone();
            }

            /// <summary>
            /// Counts frames, not samples: 2048 shorts in stereo give 1024. intData wins when both
            /// arrays are set, and the count is 0 without a format or data.
            /// </summary>
            public int Length
            {
                get
                {
                    if (format != null)
                    {
                        if (intData != null)
                        {
                            return intData.Length / format.Channels;
                        }
                        else if (floatData != null)
                        {
                            return floatData.Length / format.Channels;
                        }
                    }
                    return 0;
                }
            }
            /// <summary>
            /// Both data arrays are left null, so Length is 0 until samples are attached.
            /// </summary>
            public static AudioBuffer CreateBuffer(AudioFormat format, long samplePos)
            {
                AudioBuffer buf = new AudioBuffer();
                AudioPosition pos = AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, samplePos);
                buf.format = format;
                buf.SourcePosition = pos;
                buf.Result = ResultEnum.Success;
                return buf;
            }

            public void Generate_FloatData_From_Int()
            {
                if (intData == null)
                {
                    throw new ArgumentNullException("intData is null");
                }
                floatData = new float[intData.Length];
                for (int i = 0, l = intData.Length; i < l; i++)
                {
                    // Divides by 32767, so 32767 maps to 1.0 and 16384 to about 0.5.
                    floatData[i] = intData[i] / 32767.0f;
                }
            }

        }
        public class BufferRequestData : ICloneable
        {            
            public int minLengthSamples = 1024;

            public BufferRequestData()
            {
            }
            public BufferRequestData(int minLengthSamples)
            {
                this.minLengthSamples = minLengthSamples;
            }
            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
        /// <summary>
        /// standard AudioFormat class
        /// </summary>
        public class AudioFormat : ICloneable
        {
            /// <summary>
            /// Available VBuffer content types
            /// </summary>
            public enum AudioFormatType
            {
                int16 = 0x0, float32 = 0x1
            }
            public int SampleRate;
            public int Channels;
            public AudioFormatType DataType;

            /// <summary>
            /// To avoid dependency on default constructor
            /// </summary>
            private AudioFormat() { }
            public AudioFormat(AudioFormatType DataType, int SampleRate, int Channels)
            {
                this.DataType = DataType;
                this.SampleRate = SampleRate;
                this.Channels = Channels;
            }
            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
        #endregion

        /// <summary>
        /// Fetch the next buffer of data from the stream
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public virtual AudioBuffer GetNextBuffer(BufferRequestData requestData)
        {
            // This base buffer has Result Error and no data, so isValid rejects it.
            return new AudioBuffer();
        }

        public virtual AudioPosition Seek(AudioPosition audioPosition)
        {
            return new AudioPosition();
        }
        public virtual AudioPosition GetCurrentPosition()
        {
            return new AudioPosition();
        }
        public virtual AudioPosition GetStreamLength()
        {
            return new AudioPosition();
        }

        public virtual AudioStream ParentStream => _parentStream;

        public virtual void SetParentStream(AudioStream audioStream)
        {
            _parentStream = audioStream;
        }

        /// <summary>
        /// Recurses upward: for DownMix over GainStream over a DataSource, it returns that
        /// DataSource. It gives null when the chain ends without one.
        /// </summary>
        public virtual AudioStream GetParentDataSource()
        {
            if (_parentStream == null)
                return null;
            if (_parentStream.StreamType==StreamTypeEnum.DataSource)
                return _parentStream;
            else
                return _parentStream.GetParentDataSource();
        }

    }
}
