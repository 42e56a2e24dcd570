namespace AIStreamEngine.DataFlow;

/// <summary>
/// mix different channels into 2 channels using set sound levels and panning
/// </summary>
public class DownMix : AudioStream
{
    /// <summary>
    /// Folds pairs of interleaved channels onto left and right: channel 2k goes to left and 2k+1
    /// goes to right, both scaled by pair k's level and balance. A lone last channel (mono) goes to
    /// both.
    /// </summary>
    private int _inputChannels = -1;
    private const int MAXCHANNELS = 24; 
    private float[] _channelLevel = new float[MAXCHANNELS];
    private float[] _channelBalance = new float[MAXCHANNELS];

    private float[] _channelL_factor = new float[MAXCHANNELS];
    private float[] _channelR_factor = new float[MAXCHANNELS];

    public int InputChannels { get => _inputChannels; set => _inputChannels = value; }
    public float[] ChannelLevel { get => _channelLevel; set => _channelLevel = value; }
    /// <summary>
    /// Balance is expected in [-1, 1]. A negative value attenuates right and a positive value
    /// attenuates left. For example, b = -0.25 gives L=1, R=0.75. The factors are recalculated only
    /// when a whole array is assigned, not when single elements are changed.
    /// </summary>
    public float[] ChannelBalance
    {
        get => _channelBalance; set
        {
            _channelBalance = value;
            // A balance array longer than MAXCHANNELS overflows the factor arrays.
            for(int i=0;i< _channelBalance.Length; i++)
            {
                float b = _channelBalance[i];
                if (b<0)
                {
                    _channelL_factor[i] = 1.0f;
                    _channelR_factor[i] = 1.0f + b;
                }
                else
                {
                    _channelL_factor[i] = 1.0f-b;
                    _channelR_factor[i] = 1.0f;
                }
            }
        }
    }

    public DownMix()
    {
        for (int i = 0; i < _channelLevel.Length; i++)
        {
            _channelLevel[i] = 1.0f;
            _channelL_factor[i] = 1.0f;
            _channelR_factor[i] = 1.0f;
            _channelBalance[i] = 0.0f;
        }
    }

    public override AudioBuffer GetNextBuffer(BufferRequestData requestData)
    {
        AudioBuffer sourceBuffer = _parentStream.GetNextBuffer(requestData);

        if (sourceBuffer.isValid())
        {
            // The output array starts at zero, and every stereo pair adds into it.
            float[] resultData = new float[sourceBuffer.Length*2];
            int length = sourceBuffer.Length;
            int channels = sourceBuffer.format.Channels;

            // This reads floatData only, so the source must be float32. With an odd channel count,
            // the last channel is its own right side.
            for (int i=0;i<length;i++)
            {
                for (int j=0;j<channels;j+=2)
                {
                    int right = j + 1 < channels ? j + 1 : j;
                    resultData[i * 2] += sourceBuffer.floatData[i * channels + j] * _channelLevel[j>>1] * _channelL_factor[j>>1];
                    resultData[i * 2 + 1] += sourceBuffer.floatData[i * channels + right] * _channelLevel[j >> 1]*_channelR_factor[j >> 1];
                }
            }

            // An invalid source buffer is passed through unchanged. A valid one keeps its result
            // and flags, and its position is cloned.
            AudioBuffer resultBuffer = new AudioBuffer(sourceBuffer.Result);
            AudioFormat format = new AudioFormat(AudioFormat.AudioFormatType.float32, sourceBuffer.format.SampleRate, 2);

            resultBuffer.format = format;
            resultBuffer.SourcePosition = (AudioPosition)sourceBuffer.SourcePosition?.Clone();
            resultBuffer.Flags = sourceBuffer.Flags;
            resultBuffer.floatData = resultData;

            return resultBuffer;
        }
        else
            return sourceBuffer;
    }
    public override AudioPosition Seek(AudioPosition audioPosition)
    {
        return _parentStream.Seek(audioPosition);
    }
    public override AudioPosition GetStreamLength()
    {
        return _parentStream.GetStreamLength();
    }

    public override AudioPosition GetCurrentPosition()
    {
        return _parentStream.GetCurrentPosition();
    }
}
