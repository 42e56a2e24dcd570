/*
 * Defines a model wrapper contract: initialize from a model path, fit and run on flat float
 * tensors, return output through a ref array, and report channel, sample-rate and length
 * properties.
 */
using System.Windows.Forms;
using OpenVinoSharp;

namespace AIStreamEngine.ML
{
    public interface ITensorFlowModelWrapper
    {
        bool Initialized { get; }
        bool FitCalled { get; }

        int InputChannels { get; }
        int OutputChannels { get; }
        string errorMessage { get; }
        TensorFormat_1D_Enum TensorFormat { get; }
        int DataSampleRate { get; }
        int DataLengthSamples { get; }
        int DataTrimSize { get; }

        bool Init(string modelPath = "");
        bool Fit(float[] inputTensor);
        bool Run(float[] inputTensor, ref float[] outputTensor);
        bool Run_wLock(float[] inputTensor, ref float[] outputTensor);
        bool IsReady();
    }

    /// <summary>
    /// Axis order for one-dimensional tensors: channels last (NWC) or channels first (NCW).
    /// </summary>
    public enum TensorFormat_1D_Enum
    {
        NWC,
        NCW
    };
}
