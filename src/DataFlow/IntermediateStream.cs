/*
 * Base for pass-through stages. GetNextBuffer pulls from the parent and hands the buffer to
 * ProcessBuffer, which subclasses override. Seek, position and length go straight to the parent.
 * Each of these throws InvalidOperationException when no parent is set.
 */
using System;

namespace AIStreamEngine.DataFlow;

public class IntermediateStream : AudioStream
{
    public override AudioBuffer GetNextBuffer(BufferRequestData requestData)
    {
        if (_parentStream == null)
        {
            throw new InvalidOperationException("_parentStream is empty");
        }
        AudioBuffer buf = _parentStream.GetNextBuffer(requestData);
        // Error and end-of-file buffers reach ProcessBuffer too, so overrides must check isValid.
        return ProcessBuffer(buf);
    }

    public override AudioPosition Seek(AudioPosition audioPosition)
    {
        if (_parentStream == null)
        {
            throw new InvalidOperationException("_parentStream is empty");
        }
        return _parentStream.Seek(audioPosition);
    }
    public override AudioPosition GetCurrentPosition()
    {
        if (_parentStream == null)
        {
            throw new InvalidOperationException("_parentStream is empty");
        }
        return _parentStream.GetCurrentPosition();
    }

    public override AudioPosition GetStreamLength()
    {
        if (_parentStream == null)
        {
            throw new InvalidOperationException("_parentStream is empty");
        }
        return _parentStream.GetStreamLength();
    }

    protected virtual AudioBuffer ProcessBuffer(AudioBuffer srcbuffer)
    {
        throw new NotImplementedException("ProcessBuffer not implemented");
    }
}
