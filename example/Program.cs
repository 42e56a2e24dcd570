/*
 * Checks the arguments, opens the input and sets up the model; each of these failures prints a
 * message and returns an exit code. It then builds the chain and pulls its BASS stream into the
 * output file. The WAV header needs the data length, which is known only at the end, so 44 zero
 * bytes hold its place, the float samples follow, and a seek back to the start overwrites those
 * bytes with the real header.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AIStreamEngine;
using AIStreamEngine.BassExtensions;
using AIStreamEngine.DataFlow;
using AIStreamEngine.DataFlow.EQ;
using AIStreamEngine.DataFlow.Media;
using AIStreamEngine.ML;

/// <summary>
/// Remixes the stems of an audio file: file → BassFileStream → TensorFlowModelStream → DownMix
/// (one level per stem) → MultibandEQ → GainStream → StemSeparationStream_v2, whose BASS stream is
/// pulled to its end and written to a 32-bit float WAV.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: mono Example.exe INPUT OUTPUT.wav MODEL [STEM_LEVELS, e.g. 1,0,1,1]");
            // Exit code 2 means missing arguments. Exit code 1 means the input or the model could
            // not be set up.
            return 2;
        }

        BassFileStream source;
        try
        {
            source = new BassFileStream(args[0]);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        var wrapper = new OpenVINOModelWrapper();
        wrapper.SetModelSettings(args[2]);
        var model = new TensorFlowModelStream();
        model.SetParentStream(source);
        if (!model.Init(wrapper, false))
        {
            Console.Error.WriteLine(model.errorStr);
            return 1;
        }

        var downMix = new DownMix();
        downMix.SetParentStream(model);
        // The levels are parsed with the invariant culture, so "0.5" reads the same in any locale.
        // Without a fourth argument every stem keeps level 1. Array.Copy throws when more levels
        // are given than ChannelLevel holds.
        var levels = (args.Length > 3 ? args[3] : "1,1,1,1").Split(',').Select(l => float.Parse(l, CultureInfo.InvariantCulture)).ToArray();
        Array.Copy(levels, downMix.ChannelLevel, levels.Length);
        var eq = new MultibandEQ(44100);
        eq.SetParentStream(downMix);
        eq.SetDefault5BandEQ();
        var output = new StemSeparationStream_v2(new GainStream(eq));

        using (var file = new BinaryWriter(File.Create(args[1])))
        {
            file.Write(new byte[44]);
            // Holds 88200 floats, one second of stereo at 44100 Hz. ChannelGetData takes its
            // length in bytes, hence the factor of 4.
            var data = new float[44100 * 2];
            int bytes = 0, got;
            // BASS returns -1 once the stream has ended or fails, which ends the loop. A return of
            // 0 keeps it going.
            while ((got = Bass.ChannelGetData(output.streamHandle, data, data.Length * 4)) >= 0)
            {
                // got counts bytes, so got / 4 floats were filled.
                for (int i = 0; i < got / 4; i++)
                    file.Write(data[i]);
                bytes += got;
            }
            file.Seek(0, SeekOrigin.Begin);
            file.Write(StemSeparationStream_v1.CreateWavHeader(bytes));
            // Each frame is 8 bytes (two 4-byte floats), so 352800 bytes report 44100 frames.
            Console.WriteLine("wrote " + bytes / 8 + " frames to " + args[1]);
        }
        return 0;
    }
}
