/*
 * Declares an internal contract that exposes a media file's path.
 */
using OpenVinoSharp;

namespace AIStreamEngine.DataFlow
{
    internal interface IMediaFileProperties
    {
        string FilePath { get; }
    }
}
