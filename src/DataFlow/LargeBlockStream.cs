/*
 * Splits a parent stream into blocks of grabSize frames whose starts lie stepSize frames apart, so
 * each block shares trimSize frames with the next. Each block goes through _processPCMData and a
 * bypass path, and both ends are faded so that overlapping blocks can be summed. GetNextBuffer
 * serves requests from the sorted block cache _outbuffers, either copying directly or adding one
 * block's tail to the next block's head, and it prefetches the following block on a background
 * task. _LOCK_blockingRequest guards block building and _LOCK_outBuffersList guards the cache.
 * Code that waits for both takes the request lock first; GetNextBuffer holds the list lock and
 * only tries the request lock without waiting. Seek either moves inside the cache or clears it and
 * moves the parent to a block boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIStreamEngine.DataFlow
{
    public class LargeBlockStream : AudioStream
    {
        /// <summary>
        /// Setting this only records the choice. GetNextBuffer compares it with _prevbypass on its
        /// next call and fills in any missing processed data then.
        /// </summary>
        public bool Bypass
        {
            get => _bypass;

            set
            {
                if (_bypass != value)
                {
                    _bypass = value;
                }
            }
        }
        /// <summary>
        /// _prevbypass holds the value seen by the last GetNextBuffer call, so each change is acted
        /// on once.
        /// </summary>
        bool _prevbypass, _bypass;

        /// <summary>
        /// Output read position in frames. Each served request advances it by the full requested
        /// length, even when the final block supplies fewer frames.
        /// </summary>
        long _samplePos;
        /// <summary>
        /// Set once any cached block carries EOF. After that no prefetch starts, and requests past
        /// the cached data end the stream. Only a Seek that rebuilds the cache clears it.
        /// </summary>
        bool _EOF_flag;

        /// <summary>
        /// Called after a bypass toggle. If bypass is now off, each block built while bypass was on
        /// (pcmData null) gets processed data made from its bypass copy, so switching back needs no
        /// new read from the parent.
        /// </summary>
        void _bypassProcessBlock()
        {
            lock (_LOCK_blockingRequest)
            {
                lock (_LOCK_outBuffersList)
                {
                    if (Bypass == false)
                    {
                        foreach (var item in _outbuffers)
                        {
                            if (item.pcmData == null)
                            {
                                // A block made by GetNextBuffer's own request (the first one, or
                                // the first after a seek) has no left fade.
                                bool skipLeftFade = item.skipLeftFade;
                                // The bypass data was faded when it was built, so it is unfaded
                                // before processing and faded again afterwards, like a block built
                                // on the model path. With 4 output channels the bypass gain of 0.5
                                // per channel sums back to source level in the stereo downmix.
                                item.pcmData = _downmix_multiChannel_to_stereo(item.bypass.pcmData);
                                _unfadePCMData(item.pcmData, !skipLeftFade, true, _srcAudioFormat.Channels);
                                item.pcmData = _processPCMData(item.pcmData);
                                _fadePCMData(item.pcmData, !skipLeftFade, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// _srcAudioFormat describes what the parent delivers and _outAudioFormat what this stream
        /// returns. A derived class may change their channel counts.
        /// </summary>
        protected AudioFormat _srcAudioFormat = new AudioFormat(AudioFormat.AudioFormatType.float32, 44100, 2);
        protected AudioFormat _outAudioFormat = new AudioFormat(AudioFormat.AudioFormatType.float32, 44100, 2);

        public AudioFormat OutputFormat { get => _outAudioFormat; }

        /// <summary>
        /// Frame just past the parent's last frame. It stays long.MaxValue until the parent reports
        /// end of file.
        /// </summary>
        long _EOF_samplePos = long.MaxValue;

        /// <summary>
        /// Most blocks kept in _outbuffers; entries are dropped from the front after each insert.
        /// </summary>
        public int outCacheSize = 5;
        /// <summary>
        /// Holds at most one raw source block, the last one read, so its overlap with the next
        /// block need not be read again.
        /// </summary>
        List<Buffer> _srcbuffers = new List<Buffer>();
        List<Buffer> _outbuffers = new List<Buffer>();

        /// <summary>
        /// Distance between block starts, 196608 - 24576 = 172032 frames by default, so each block
        /// overlaps the next by trimSize frames.
        /// </summary>
        protected int stepSize { get => grabSize - trimSize; }
        protected int grabSize = 196608;
        protected int trimSize = 24576;


        object _LOCK_outBuffersList = new object();
        object _LOCK_blockingRequest = new object();

        /// <summary>
        /// Builds the raw source block [startPos, endPos) and caches it in _srcbuffers. If the
        /// parent's read is not valid, that result is returned as it is and nothing is cached.
        /// </summary>
        private AudioBuffer GetSrcBuffer_For_SamplePos(long startPos, long endPos)
        {
            bool EOFreached = false;
            Buffer srcbuffer = null;

            float[] srcData; Buffer buffer;

            if (_srcbuffers.Count > 0)
            {
                var last = _srcbuffers.Last();
                // The cached block is reused only when it covers startPos, which holds when blocks
                // are read in order.
                if (last.startSamplePos <= startPos && last.endSamplePos > startPos)
                {
                    srcbuffer = last;
                }
            }


            if (srcbuffer != null)
            {
                // Only the frames beyond the cached block are requested. Example: cached
                // 0..196608, next block 172032..368640, so 368640 - 196608 = 172032 new frames are
                // read.
                int requestLength = (int)(endPos - srcbuffer.endSamplePos);

                AudioBuffer audioBuffer = _parentStream.GetNextBuffer(new BufferRequestData(requestLength));
                // An end of file with no data is a read of zero frames: the block is built from
                // the cached part, with zeros after it, and ends the file there.
                if (audioBuffer.Result == AudioBuffer.ResultEnum.EndOfFile && audioBuffer.Length == 0)
                {
                    audioBuffer = AudioBuffer.CreateBuffer(_srcAudioFormat, srcbuffer.endSamplePos);
                    audioBuffer.floatData = new float[0];
                    audioBuffer.Result = AudioBuffer.ResultEnum.EndOfFile;
                }
                // An int16 result is converted to float; any other non-float type is rejected.
                if (audioBuffer.isValid() || audioBuffer.Result == AudioBuffer.ResultEnum.EndOfFile)
                {
                    if (audioBuffer.format.DataType != AudioFormat.AudioFormatType.float32)
                    {
                        if (audioBuffer.format.DataType == AudioFormat.AudioFormatType.int16)
                        {
                            audioBuffer.Generate_FloatData_From_Int();
                        }
                        else
                        {
                            throw new Exception("Invalid buffer format. Convert to float");
                        }
                    }

                    // Allocated at full block length with two floats per frame. Frames the parent
                    // did not supply stay zero.
                    srcData = new float[(int)(endPos - startPos) * 2];

                    // Continuing the example: localStart = 172032 and localLength = 24576, so the
                    // 24576 shared frames are copied first and the new frames follow.
                    int localStart = (int)(startPos - srcbuffer.startSamplePos);
                    int localLength = (int)(srcbuffer.length - localStart);

                    System.Buffer.BlockCopy(srcbuffer.pcmData, localStart * 4 * 2, srcData, 0, localLength * 4 * 2);

                    int copyLength = Math.Min(audioBuffer.Length, requestLength);
                    System.Buffer.BlockCopy(audioBuffer.floatData, 0, srcData, localLength * 4 * 2, copyLength * 4 * 2);

                    if (audioBuffer.Result == AudioBuffer.ResultEnum.EndOfFile)
                    {
                        // Records where the source ends, so GetNextBuffer can stop serving at that
                        // frame.
                        _EOF_samplePos = audioBuffer.SourcePosition.SamplePos + audioBuffer.Length;
                        EOFreached = true;
                    }
                }
                else
                {
                    return audioBuffer;
                }
            }
            else
            {
                // No usable cached block, for example at the start or after a seek: the whole
                // block is read from the parent.
                int requestLength = (int)(endPos - startPos);

                AudioBuffer audioBuffer = _parentStream.GetNextBuffer(new BufferRequestData(requestLength));
                if (audioBuffer.isValid())
                {
                    if (audioBuffer.format.DataType == AudioFormat.AudioFormatType.int16)
                    {
                        audioBuffer.Generate_FloatData_From_Int();
                    }
                    // A short read (end of file) is padded with zeros to the full block, as above.
                    srcData = new float[requestLength * 2];
                    System.Buffer.BlockCopy(audioBuffer.floatData, 0, srcData, 0, Math.Min(audioBuffer.Length, requestLength) * 4 * 2);

                    if (audioBuffer.Result == AudioBuffer.ResultEnum.EndOfFile)
                    {
                        _EOF_samplePos = audioBuffer.SourcePosition.SamplePos + audioBuffer.Length;
                        EOFreached = true;
                    }
                }
                else
                {
                    return audioBuffer;
                }
            }
            buffer = new Buffer();
            buffer.startSamplePos = startPos;
            buffer.pcmData = srcData;
            buffer.EOF = EOFreached;

            // Only the newest source block is kept.
            _srcbuffers.Clear();
            _srcbuffers.Add(buffer);
            return _util_convertBuffer_To_AudioBuffer(buffer, EOFreached);
        }

        /// <summary>
        /// Wraps a raw block as a successful AudioBuffer at its absolute start frame, carrying the
        /// EOF flag when the source ended inside it.
        /// </summary>
        AudioBuffer _util_convertBuffer_To_AudioBuffer(Buffer buffer, bool EOFreached)
        {
            AudioBuffer audioBuffer = new AudioBuffer();

            audioBuffer.SourcePosition = AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, buffer.startSamplePos);
            audioBuffer.format = _srcAudioFormat;
            audioBuffer.floatData = buffer.pcmData;
            audioBuffer.Result = AudioBuffer.ResultEnum.Success;
            if (EOFreached)
            {
                audioBuffer.Flags = AudioBuffer.FlagsEnum.EOF;
            }
            return audioBuffer;
        }


        /// <summary>
        /// Builds a Buffer that shares the AudioBuffer's float array and takes its source frame as
        /// the start position.
        /// </summary>
        Buffer _util_convertAudioBuffer_To_Buffer(AudioBuffer audioBuffer)
        {
            Buffer buffer = new Buffer();
            buffer.pcmData = audioBuffer.floatData;
            buffer.startSamplePos = audioBuffer.SourcePosition.SamplePos;

            return buffer;
        }

        /// <summary>
        /// A request is served from the first cached block that holds the current position. Calls
        /// that build a block instead of serving audio return a status result with no samples
        /// (WaitingForRequest or StartedNewRequest), and _samplePos does not move in that case.
        /// </summary>
        public override AudioBuffer GetNextBuffer(BufferRequestData requestData)
        {
            if (_parentStream == null)
            {
                throw new InvalidOperationException("_parentStream is empty");
            }

            // A bypass toggle is acted on before any data is served, so blocks built during bypass
            // have processed data when it is needed.
            if (_bypass != _prevbypass)
            {
                _prevbypass = _bypass;
                _bypassProcessBlock();
            }

            var origSamplePos = _samplePos;
            long requestEnd = _samplePos + requestData.minLengthSamples;
            if (_EOF_flag && _samplePos > _EOF_samplePos)
            {
                return createEOF_AudioBuffer();
            }

            var channels = _outAudioFormat.Channels;

            lock (_LOCK_outBuffersList)
            {
                for (int i = 0; i < _outbuffers.Count; i++)
                {
                    // Any cached block carrying EOF marks the whole stream as ending; EOF_match
                    // then singles out the newest block.
                    if (!_EOF_flag && _outbuffers[i].EOF) _EOF_flag = true;
                    bool EOF_match = _EOF_flag & i == _outbuffers.Count - 1;
                    // The block must start at or before the current position and end after it.
                    if (_outbuffers[i].startSamplePos < requestEnd && origSamplePos >= _outbuffers[i].startSamplePos && _outbuffers[i].endSamplePos > origSamplePos)
                    {
                        // A direct copy is possible when the request ends before the faded tail.
                        // Example: block 0..196608, request at 0 for 1024 frames, so 1024 <=
                        // 172032 and the copy is direct. The final block is always served directly
                        // because there is no next block to blend with.
                        if (_outbuffers[i].endSamplePos - trimSize >= requestEnd || EOF_match)
                        {
                            //OUTPUT SAMPLE
                            int outBufferDelta = (int)(origSamplePos - _outbuffers[i].startSamplePos);
                            int outLength = requestData.minLengthSamples;
                            // At the end of the file the output is cut to the frames left in the
                            // final block; a position already past it ends the stream.
                            if (EOF_match && (int)(_outbuffers[i].endSamplePos - origSamplePos) < outLength)
                            {
                                outLength = (int)(_outbuffers[i].endSamplePos - origSamplePos);
                                if (outLength < 0)
                                {
                                    return createEOF_AudioBuffer();
                                }
                            }

                            float[] outData = new float[outLength * _outAudioFormat.Channels];
                            int byteStart = outBufferDelta * channels * 4;
                            int byteLength = outLength * 4 * channels;
                            System.Buffer.BlockCopy(_outbuffers[i].util_GetFloatData(_bypass), byteStart, outData, 0, byteLength);
                            AudioBuffer audioBuffer = AudioBuffer.CreateBuffer(_outAudioFormat, _samplePos);
                            audioBuffer.floatData = outData;
                            _samplePos += requestData.minLengthSamples;
                            // When the newest block is being read, the following block is
                            // prefetched on a background task. This is skipped if a request is
                            // already running; a second prefetch started before the first takes
                            // the lock finds the block cached and adds nothing.
                            if (!_EOF_flag && i == _outbuffers.Count - 1)
                            {
                                //start new request
                                long override_startPos = _outbuffers[i].startSamplePos + stepSize;
                                if (IsLockFree(_LOCK_blockingRequest))
                                {
                                    _blockingRequestAsync(override_startPos);
                                }
                            }
                            return audioBuffer;
                        }
                        else
                        {
                            // merge this buffer with the next one

                            if (i == _outbuffers.Count - 1)// the merge required is the final item in the list
                            {
                                if (_EOF_flag)
                                {
                                    throw new Exception("_EOF reached at (i == _outbuffers.Count - 1)");
                                }

                                // blockAndCheck whether outbuffers has anything new

                                return _blockingRequest(false, true, _outbuffers[i].startSamplePos + stepSize);
                            }
                            else
                            {
                                //blend this buffer with the NEXT buffer
                                int outLength = requestData.minLengthSamples;
                                // Blend example: block starting at 0, next block at 172032,
                                // request at 171500 for 1024 frames. The first block fills all
                                // 1024 frames; the next block starts at offset -532, so it adds
                                // from output frame 532 on for 492 frames.
                                float[] blendOutput = new float[outLength * _outAudioFormat.Channels];
                                float[] thisfloatdata = _outbuffers[i].util_GetFloatData(_bypass);
                                float[] nextfloatdata = _outbuffers[i + 1].util_GetFloatData(_bypass);

                                // if outLength is too big then we get index out of bounds exception
                                // because (int)(origSamplePos - _outbuffers[i].startSamplePos) + outLength > Length

                                int outBufferStart_this = (int)(origSamplePos - _outbuffers[i].startSamplePos);
                                int outLength_this = outLength;

                                // handle if outLengthIsTooBIG
                                if (outLength_this + outBufferStart_this > _outbuffers[i].length)
                                {
                                    outLength_this = (int)(_outbuffers[i].length - outBufferStart_this);
                                }

                                util_AddToBlock(thisfloatdata, outBufferStart_this * channels, blendOutput, 0, outLength_this * channels);
                                int outBufferStart_next = (int)(origSamplePos - _outbuffers[i + 1].startSamplePos);
                                int outLength_next = 0;
                                // A negative offset means the next block starts inside this
                                // request, so its data is added after that many output frames.
                                if (outBufferStart_next < 0)
                                {
                                    outLength_next = outBufferStart_next * -1;
                                    outBufferStart_next = 0;
                                }

                                int blendStart = outLength_next;
                                int blendLength = outLength - outLength_next;
                                util_AddToBlock(nextfloatdata, outBufferStart_next * channels, blendOutput, blendStart * channels, blendLength * channels);
                                AudioBuffer audioBuffer = AudioBuffer.CreateBuffer(_outAudioFormat, _samplePos);
                                audioBuffer.floatData = blendOutput;
                                _samplePos += requestData.minLengthSamples;

                                return audioBuffer;
                            }
                        }
                    }
                }
            }

            if (_EOF_flag)
            {
                return createEOF_AudioBuffer();
            }

            //blockAndCheck whether outbuffers has anything new
            return _blockingRequest(true, false, -1, true);
        }

        private static AudioBuffer createEOF_AudioBuffer()
        {
            return new AudioBuffer() { Result = AudioBuffer.ResultEnum.EndOfFile };
        }

        /// <summary>
        /// Adds rather than copies, so the destination must start at zero or already hold the other
        /// block's share.
        /// </summary>
        void util_AddToBlock(float[] srcArray, int srcIndex, float[] destArray, int destIndex, int length)
        {
            for (int i = 0; i < length; i++)
            {
                destArray[i + destIndex] += srcArray[i + srcIndex];
            }
        }

        /// <summary>
        /// Serializes block building on _LOCK_blockingRequest. With returnErrorIfCantLock set it
        /// returns WaitingForRequest instead of waiting. lock_OutBuffers tells the logic whether it
        /// must take the list lock itself, which is false when the caller already holds it.
        /// </summary>
        AudioBuffer _blockingRequest(bool lock_OutBuffers, bool returnErrorIfCantLock, long override_StartPos = -1, bool skipLeftFade = false)
        {
            bool lockFlag = false;
            try
            {
                if (returnErrorIfCantLock)
                {
                    Monitor.TryEnter(this._LOCK_blockingRequest, ref lockFlag);
                    if (lockFlag == false)
                    {
                        return new AudioBuffer(AudioBuffer.ResultEnum.WaitingForRequest);
                    }
                }
                else
                {
                    Monitor.Enter(this._LOCK_blockingRequest, ref lockFlag);
                }
                return _blockingRequest_logic(lock_OutBuffers, override_StartPos, skipLeftFade);

            }
            finally
            {
                if (lockFlag == true)
                {
                    Monitor.Exit(this._LOCK_blockingRequest);
                }
            }


        }

        AudioBuffer _blockingRequest_logic(bool lock_OutBuffers, long override_StartPos, bool skipLeftFade)
        {
            // Without an override the block that holds _samplePos is chosen. Example: _samplePos
            // 200000 gives 200000 / 172032 = 1, so the block starts at 172032.
            long startPos = ((int)(_samplePos / stepSize)) * stepSize;
            if (override_StartPos >= 0)
            {
                startPos = override_StartPos;
            }
            long endPos = startPos + grabSize;

            // Two prefetches of one block can start before the first takes the request lock; the
            // second finds the block cached and neither builds nor adds it again.
            if (_outbuffers.Any(b => b.startSamplePos == startPos))
            {
                return new AudioBuffer() { Result = AudioBuffer.ResultEnum.StartedNewRequest };
            }

            var buffer = GetSrcBuffer_For_SamplePos(startPos, endPos);
            if (buffer.Result == AudioBuffer.ResultEnum.Success)
            {
                Buffer modelBuffer = new Buffer();
                modelBuffer.startSamplePos = startPos;
                modelBuffer.EOF = (buffer.Flags == AudioBuffer.FlagsEnum.EOF);
                modelBuffer.skipLeftFade = skipLeftFade;
                modelBuffer.channels = _outAudioFormat.Channels;

                // In bypass mode pcmData stays null. Buffer then takes its length and data from
                // the bypass copy, and _bypassProcessBlock can fill pcmData in later.
                if (!Bypass)
                {
                    modelBuffer.pcmData = _processPCMData(buffer.floatData);
                    _fadePCMData(modelBuffer.pcmData, !skipLeftFade, true);
                }

                // the clone gets its own pcmData reference
                Buffer bypassBuffer = modelBuffer._MemberwiseClone();
                bypassBuffer.pcmData = _processPCMData_bypass(buffer.floatData);
                _fadePCMData(bypassBuffer.pcmData, !skipLeftFade, true);

                modelBuffer.bypass = bypassBuffer;

                if (lock_OutBuffers) Monitor.Enter(_LOCK_outBuffersList);
                try
                {
                    // A block that starts before the earliest cached one means the position went
                    // back, so the old cache is dropped.
                    if (_outbuffers.Count > 0 && _outbuffers[0].startSamplePos > startPos)
                    {
                        //if outcache is bigger than one round, and next timestamp is small than what is in the list, then size decreased
                        _outbuffers.Clear();
                    }

                    _outbuffers.Add(modelBuffer);
                    // Trimming happens before sorting, so the entries dropped from the front are
                    // the lowest starts only when the list was already sorted and the new block
                    // was appended at the end.
                    _removeOutBufferList_Items(outCacheSize);
                    _outbuffers.Sort();
                }
                finally
                {
                    if (lock_OutBuffers) Monitor.Exit(_LOCK_outBuffersList);
                }
                return new AudioBuffer() { Result = AudioBuffer.ResultEnum.StartedNewRequest };
            }
            else
            {
                return buffer;
            }
        }

        /// <summary>
        /// Runs a blocking request on a long-running task. The returned task is not awaited by
        /// GetNextBuffer.
        /// </summary>
        Task<AudioBuffer> _blockingRequestAsync(long override_StartPos = -1, bool skipLeftFade = false)
        {
            return Task.Factory.StartNew(() =>
            {
                return _blockingRequest(true, false, override_StartPos, skipLeftFade);
            }
            , TaskCreationOptions.LongRunning);
        }



        /// <summary>
        /// Placeholder processing: output channel k copies source channel k % 2, all scaled by one
        /// random gain per block. The variable named channel holds the frame index.
        /// </summary>
        protected virtual float[] _processPCMData(float[] pcmData)
        {
            if (pcmData.Length != grabSize * _srcAudioFormat.Channels)
                throw new ArgumentException("pcmData size is invalid");

            float[] outputData = new float[(pcmData.Length / 2) * (_outAudioFormat.Channels)];

            float rand = (float)random.NextDouble();
            // Maps NextDouble's [0, 1) to a gain in [0.2, 1.0).
            rand = rand * 0.8f + 0.2f;
            for (int i = 0; i < outputData.Length; i++)
            {
                int channel = i / (_outAudioFormat.Channels);
                int channelIndex = (i - channel * _outAudioFormat.Channels) % 2;
                outputData[i] = pcmData[channel * _srcAudioFormat.Channels + channelIndex] * rand;
            }

            return outputData;
        }

        /// <summary>
        /// Keeps the last n entries in list order. The field receives a new list, so no caller
        /// should keep a reference to the old one.
        /// </summary>
        public void _removeOutBufferList_Items(int n)
        {
            if (_outbuffers.Count > n)
            {
                _outbuffers = _outbuffers.Skip(_outbuffers.Count - n).ToList();
            }
        }

        /// <summary>
        /// Takes and releases the lock at once. The answer can be stale by the time it is used,
        /// which the duplicate-block check in _blockingRequest_logic covers.
        /// </summary>
        bool IsLockFree(object lockObject)
        {
            bool lockWasFree = false;
            try
            {
                Monitor.TryEnter(lockObject, ref lockWasFree);
                return lockWasFree;
            }
            finally
            {
                if (lockWasFree == true)
                {
                    Monitor.Exit(lockObject);
                }

            }
        }



        /// <summary>
        /// The length is the parent's own length; blocks only change content.
        /// </summary>
        public override AudioPosition GetStreamLength()
        {
            return _parentStream.GetStreamLength();
        }

        /// <summary>
        /// Holds both locks so no block is built or served while the position and cache change.
        /// </summary>
        public override AudioPosition Seek(AudioPosition audioPosition)
        {
            lock (_LOCK_blockingRequest)
            {
                lock (_LOCK_outBuffersList)
                {
                    // Positions are read at 44100 Hz and clamped to [0, stream length].
                    long newSamplePos = audioPosition.GetSamplePos(44100);
                    if (audioPosition.Type == AudioPosition.PositionType.Relative)
                    {
                        newSamplePos += _samplePos;
                    }

                    long maxSamplePos = GetStreamLength().SamplePos;
                    newSamplePos = Math.Max(Math.Min(newSamplePos, maxSamplePos), 0);

                    _samplePos = newSamplePos;

                    // A target inside a cached block only moves _samplePos; the parent and the
                    // caches stay as they are.
                    foreach (var outbuffer in _outbuffers)
                    {
                        if (outbuffer.startSamplePos <= newSamplePos && outbuffer.endSamplePos > newSamplePos)
                        {
                            // start is already there.
                            return AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, newSamplePos);
                        }
                    }
                    _outbuffers.Clear();
                    _srcbuffers.Clear();
                    // The end of file is seen again when the block that holds it is read again.
                    _EOF_flag = false;

                    // The parent is moved to the start of the block holding the target, the same
                    // start that _blockingRequest_logic computes from _samplePos. Example: 400000
                    // / 172032 = 2, so the parent moves to 344064.
                    long startPos = (newSamplePos / stepSize) * stepSize;
                    AudioPosition parentSeekPosition = AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, startPos);

                    _parentStream.Seek(parentSeekPosition);

                    return AudioPosition.CreateSamplePos(AudioPosition.PositionType.Absolute, newSamplePos);
                }
            }
        }

        /// <summary>
        /// Same channel mapping as _processPCMData, with a fixed gain instead of a random one.
        /// </summary>
        virtual protected float[] _processPCMData_bypass(float[] pcmData)
        {
            if (pcmData.Length != grabSize * _srcAudioFormat.Channels)
                throw new ArgumentException("pcmData size is invalid");

            float[] outputData = new float[(pcmData.Length / 2) * (_outAudioFormat.Channels)];
            // Integer division of the channel count: 2 channels give a gain of 1 and 4 channels
            // give 0.5, so each channel pair sums back to the source level.
            float outGain = 1f / (_outAudioFormat.Channels / 2);

            for (int i = 0; i < outputData.Length; i++)
            {
                int channel = i / (_outAudioFormat.Channels);
                int channelIndex = (i - channel * _outAudioFormat.Channels) % 2;
                outputData[i] = pcmData[channel * _srcAudioFormat.Channels + channelIndex] * outGain;
            }

            return outputData;
        }
        /// <summary>
        /// Time is derived from the frame position at a fixed 44100 Hz.
        /// </summary>
        public override AudioPosition GetCurrentPosition()
        {
            AudioPosition audioPosition = new AudioPosition();
            audioPosition.SamplePos = _samplePos;
            audioPosition.TimePos = audioPosition.SamplePos / 44100f;
            audioPosition.Type = AudioPosition.PositionType.Absolute;
            return audioPosition;
        }

        static Random random = new Random();
        /// <summary>
        /// Sums even channels into left and odd channels into right. Example with 4 channels: L =
        /// c0 + c2 and R = c1 + c3.
        /// </summary>
        private float[] _downmix_multiChannel_to_stereo(float[] multiChannelPCM)
        {
            if (multiChannelPCM.Length % _outAudioFormat.Channels != 0)
                throw new ArgumentException("multiChannelPCM size is invalid");

            float[] outputData = new float[multiChannelPCM.Length / _outAudioFormat.Channels * 2];

            for (int i = 0; i < outputData.Length / 2; i++)
            {
                float l = 0, r = 0;
                for (int j = 0; j < _outAudioFormat.Channels; j++)
                {
                    if (j % 2 == 0)
                    {
                        l += multiChannelPCM[i * _outAudioFormat.Channels + j];
                    }
                    else
                    {
                        r += multiChannelPCM[i * _outAudioFormat.Channels + j];
                    }
                }
                outputData[i * 2] = l;
                outputData[i * 2 + 1] = r;
            }

            return outputData;
        }

        /// <summary>
        /// Applies a linear ramp over trimSize frames at each chosen end. The fade-in goes from 0
        /// up to (trimSize-1)/trimSize; the fade-out mirrors it, ending at 0 on the last frame.
        /// </summary>
        protected void _fadePCMData(float[] pcmData, bool fadeLeft, bool fadeRight)
        {
            int channels = _outAudioFormat.Channels;
            int length = pcmData.Length;

            float factor = 1f / trimSize;

            if (!(fadeLeft | fadeRight)) return;

            float fadeLeftSlope = 1;
            float fadeLeftIntercept = 0;

            float fadeRightSlope = 1;
            float fadeRightIntercept = 0;

            if (!fadeLeft)
            {
                fadeLeftSlope = 0;
                fadeLeftIntercept = 1;
            }

            if (!fadeRight)
            {
                fadeRightSlope = 0;
                fadeRightIntercept = 1;
            }

            // In a shared region the fade-out gain of one block and the fade-in gain of the next
            // add up to (trimSize-1)/trimSize at every frame, 24575/24576 by default.
            for (int i = 0; i < trimSize; i++)
            {
                float leftFactor = i * factor * fadeLeftSlope + fadeLeftIntercept;
                float rightFactor = i * factor * fadeRightSlope + fadeRightIntercept;
                int index = i * channels;
                for (int j = 0; j < channels; j++)
                {
                    pcmData[index + j] *= leftFactor;
                    pcmData[length - index - j - 1] *= rightFactor;
                }
            }
        }

        /// <summary>
        /// Inverse of _fadePCMData: the same gains, divided out. The small constant keeps zero-gain
        /// frames from a division by zero.
        /// </summary>
        protected void _unfadePCMData(float[] pcmData, bool fadeLeft, bool fadeRight, int channels)
        {
            int length = pcmData.Length;

            float factor = 1f / trimSize;

            if (!(fadeLeft | fadeRight)) return;

            float fadeLeftSlope = 1;
            float fadeLeftIntercept = 0;

            float fadeRightSlope = 1;
            float fadeRightIntercept = 0;

            if (!fadeLeft)
            {
                fadeLeftSlope = 0;
                fadeLeftIntercept = 1;
            }

            if (!fadeRight)
            {
                fadeRightSlope = 0;
                fadeRightIntercept = 1;
            }

            for (int i = 0; i < trimSize; i++)
            {
                float leftFactor = i * factor * fadeLeftSlope + fadeLeftIntercept;
                float rightFactor = i * factor * fadeRightSlope + fadeRightIntercept;
                int index = i * channels;
                for (int j = 0; j < channels; j++)
                {
                    pcmData[index + j] /= leftFactor + 0.0000001f;
                    pcmData[length - index - j - 1] /= rightFactor + 0.0000001f;
                }
            }
        }

        /// <summary>
        /// One cached block. pcmData is the processed data and bypass is a copy holding the
        /// bypass-path data; either may exist alone.
        /// </summary>
        private class Buffer : ICloneable, IComparable<Buffer>
        {
            public float[] pcmData;
            public long startSamplePos;
            /// <summary>
            /// When pcmData is null (a block built in bypass mode) the length and end are taken
            /// from the bypass copy.
            /// </summary>
            public long length
            {
                get
                {
                    if (pcmData != null) return pcmData.Length / channels;
                    if (bypass != null) return bypass.length;
                    return 0;
                }
            }
            public long endSamplePos
            {
                get
                {
                    if (pcmData != null) return pcmData.Length / channels + startSamplePos;
                    if (bypass != null) return bypass.endSamplePos;
                    return 0;
                }
            }
            public long channels = 2;
            public Buffer bypass;

            /// <summary>
            /// Returns the bypass data when asked for it or when no processed data exists yet.
            /// </summary>
            public float[] util_GetFloatData(bool bypass)
            {
                if (bypass == true || this.pcmData == null)
                {
                    return this.bypass.pcmData;
                }
                else
                {
                    return pcmData;
                }
            }
            /// <summary>
            /// Clone copies the float array; _MemberwiseClone shares it.
            /// </summary>
            public Object Clone()
            {
                var c = (Buffer)this.MemberwiseClone();
                c.pcmData = pcmData?.Clone() as float[];
                return c;
            }
            public Buffer _MemberwiseClone()
            {
                return (Buffer)this.MemberwiseClone();
            }

            public bool EOF;
            public bool skipLeftFade;

            /// <summary>
            /// The long difference is clamped to -1..1 instead of being cast, which could overflow
            /// int.
            /// </summary>
            public int CompareTo(Buffer other)
            {
                long n = this.startSamplePos - other.startSamplePos;
                return (int)(Math.Min(Math.Max(n, -1), 1));
            }
        }
    }
}
