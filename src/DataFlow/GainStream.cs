/*
 * Scales each valid buffer from the parent by gainFactor on a deep copy, leaving the parent's
 * buffer intact. Invalid buffers pass through unchanged.
 */
using System;

namespace AIStreamEngine.DataFlow;

public class GainStream : IntermediateStream
{
    public float gainFactor = 1.0f;
    public GainStream()
    {
    }
    public GainStream(AudioStream srcStream)
    {
        SetParentStream(srcStream);
    }
    protected override AudioBuffer ProcessBuffer(AudioBuffer srcbuffer)
    {
        if (srcbuffer.isValid())
        {
            // Clone copies the sample arrays, so the in-place multiply below never reaches the
            // source.
            AudioBuffer buf = (AudioBuffer)srcbuffer.Clone();
            // When floatData is present, intData is left unscaled.
            if (buf.floatData!=null)
            {
                for (int l = buf.floatData.Length, i = 0; i < l; i++)
                {
                    buf.floatData[i] *= gainFactor;
                }
            }
            else
            {
                // The int16 product is truncated and clamped to the short range, so a gain above 1
                // saturates instead of wrapping around.
                for (int l = buf.intData.Length, i = 0; i < l; i++)
                {
                    buf.intData[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, gainFactor * buf.intData[i]));
                }
            }            

            return buf;
        }
        return srcbuffer;
    }
}
