/*
 * Declares the native BASS entry points the library calls, plus the structs and enums passed to
 * them. Length and position requests go through two public helpers that always pass BASS_POS_BYTE,
 * so callers never choose a mode. Handles are plain ints, and 0 is returned by the create and
 * set-FX calls when they fail. Errors are not thrown: callers check the return value and then read
 * ErrorGetCode.
 */
using System;
using System.Runtime.InteropServices;

namespace AIStreamEngine
{
    /// <summary>
    /// Thin P/Invoke wrapper over the native BASS library, with only the calls this library makes.
    /// Positions and lengths are in bytes (BASS_POS_BYTE).
    /// </summary>
    public static class Bass
    {
        /// <summary>
        /// Mode argument for the length and position calls.
        /// </summary>
        private const int BASS_POS_BYTE = 0;

        /// <summary>
        /// Passed by ref to native code, so the fields must keep this order. C# structs are laid
        /// out sequentially by default, which keeps the order.
        /// </summary>
        public struct BASS_DX8_PARAMEQ
        {
            public float fCenter;
            public float fBandwidth;
            public float fGain;
        }

        /// <summary>
        /// bass.h's whole layout, because the native call writes all of it.
        /// </summary>
        public struct BASS_CHANNELINFO
        {
            public int freq;
            public int chans;
            public uint flags;
            public uint ctype;
            public uint origres;
            public int plugin;
            public int sample;
            /// <summary>
            /// A native pointer, not a managed string. It is only valid while the stream exists.
            /// </summary>
            public IntPtr filename;
        }

        /// <summary>
        /// Only the two codes this code compares against ErrorGetCode are listed. BASS_ERROR_ENDED
        /// is what a decoding stream reports once its data are used up.
        /// </summary>
        public enum BASSError
        {
            BASS_ERROR_BUFFER = 4,
            BASS_ERROR_ENDED = 45
        }

        /// <summary>
        /// With mem false the string is a file path. An offset and length of 0 read the whole file.
        /// The return is 0 when the file cannot be opened.
        /// </summary>
        [DllImport("bass.dll", EntryPoint = "BASS_StreamCreateFile")]
        public static extern int StreamCreateFile(bool mem, [MarshalAs(UnmanagedType.LPStr)] string file, long offset, long length, BASSFlag flags);

        [DllImport("bass.dll", EntryPoint = "BASS_StreamFree")]
        public static extern bool StreamFree(int handle);

        [DllImport("bass.dll", EntryPoint = "BASS_ChannelGetInfo")]
        public static extern bool ChannelGetInfo(int handle, ref BASS_CHANNELINFO info);

        [DllImport("bass.dll", EntryPoint = "BASS_ChannelGetLength")]
        private static extern long BASS_ChannelGetLength(int handle, int mode);

        [DllImport("bass.dll", EntryPoint = "BASS_ChannelSetPosition")]
        private static extern bool BASS_ChannelSetPosition(int handle, long pos, int mode);

        /// <summary>
        /// The length is in bytes, not floats. The return is the number of bytes written, or -1 at
        /// the end or on error.
        /// </summary>
        [DllImport("bass.dll", EntryPoint = "BASS_ChannelGetData")]
        public static extern int ChannelGetData(int handle, [Out] float[] buffer, int length);

        /// <summary>
        /// Returns the effect's handle, which FXSetParameters and ChannelRemoveFX take, or 0 on
        /// failure.
        /// </summary>
        [DllImport("bass.dll", EntryPoint = "BASS_ChannelSetFX")]
        public static extern int ChannelSetFX(int handle, BASSFXType type, int priority);

        [DllImport("bass.dll", EntryPoint = "BASS_ChannelRemoveFX")]
        public static extern bool ChannelRemoveFX(int handle, int fx);

        [DllImport("bass.dll", EntryPoint = "BASS_FXSetParameters")]
        public static extern bool FXSetParameters(int handle, ref BASS_DX8_PARAMEQ par);

        [DllImport("bass.dll", EntryPoint = "BASS_ErrorGetCode")]
        public static extern int ErrorGetCode();

        public static long ChannelGetLength(int handle)
        {
            return BASS_ChannelGetLength(handle, BASS_POS_BYTE);
        }

        public static bool ChannelSetPosition(int handle, long pos)
        {
            return BASS_ChannelSetPosition(handle, pos, BASS_POS_BYTE);
        }
    }

    [Flags]
    public enum BASSFlag
    {
        /// <summary>
        /// These values are BASS's own flag bits and are combined with bitwise or.
        /// </summary>
        BASS_SAMPLE_FLOAT = 0x100,
        BASS_STREAM_PRESCAN = 0x20000,
        BASS_STREAM_DECODE = 0x200000
    }

    public enum BASSFXType
    {
        BASS_FX_DX8_PARAMEQ = 7
    }
}
