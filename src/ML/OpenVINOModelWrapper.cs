/*
 * Runs one OpenVINO model for audio tensors. SetModelSettings fixes the path, shape and tensor
 * indices, and it must come before Init reads a model. Init reads the model, may reshape its
 * single input, compiles it on the AUTO device and creates one infer request. Fit only records a
 * call once per Init. Run fills input tensor model_inputN, infers, and returns output tensor
 * model_OutputN. Read or compile failures return false with errorMessage set, while reshaping a
 * multi-input model throws.
 */
using System;
using System.Linq;
using OpenVinoSharp;

namespace AIStreamEngine.ML
{
    public class OpenVINOModelWrapper : ITensorFlowModelWrapper
    {
        /// <summary>
        /// Static and created on the first Init, so every wrapper in the process shares one Core.
        /// </summary>
        private static OpenVinoSharp.Core _core;
        private OpenVinoSharp.Model _model;
        private OpenVinoSharp.CompiledModel _compiledModel;
        private OpenVinoSharp.InferRequest _inferRequest;

        private bool _fitCalled;
        /// <summary>
        /// Init replaces the {AppExe} token with the executable's folder.
        /// </summary>
        protected string DefaultModelPath = "{AppExe}/models/stemSeparation529/saved_model.xml";
        protected string model_InputTensor = "";
        protected int model_InputChannels = 2;
        protected int model_OutputChannels = 8;
        /// <summary>
        /// Samples per model call; at 44100 Hz, 196608 samples are about 4.46 s.
        /// </summary>
        protected int model_DataLength = 196608;
        protected int model_SampleRate = 44100;
        /// <summary>
        /// Index of the input tensor filled by Run; model_OutputN is the index read back.
        /// </summary>
        protected ulong model_inputN = 0;
        protected ulong model_OutputN = 0;
        protected bool model_needsReshape = true;

        private TensorFormat_1D_Enum _tensorFormat;
        private string _lastError;

        public TensorFormat_1D_Enum TensorFormat
        {
            get => _tensorFormat;
        }
        public bool Initialized => _compiledModel != null;

        public bool FitCalled => _fitCalled;

        public string errorMessage => _lastError;

        public int InputChannels => model_InputChannels;
        public int OutputChannels => model_OutputChannels;

        public int DataLengthSamples => model_DataLength;
        public int DataSampleRate => model_SampleRate;

        /// <summary>
        /// Always -1 for this wrapper.
        /// </summary>
        public int DataTrimSize { get => -1; } 

        public void SetModelSettings(string _defaultPath = "", int _model_InputChannels = 2, int _model_OutputChannels = 8, 
            int _model_DataLength = 196608, int _model_SampleRate = 44100, TensorFormat_1D_Enum _model_TensorFormat = TensorFormat_1D_Enum.NWC, bool _model_needsReshape=true, string _model_InputTensor="" , ulong _model_inputN = 0, ulong _model_outputN = 0)
        {
            // _model is set once Init has read a model, so settings are frozen from then on.
            if (_model != null)
                throw new System.Exception("Init already called");
            if (_defaultPath != "")
                DefaultModelPath = _defaultPath;
            model_InputChannels = _model_InputChannels;
            model_OutputChannels = _model_OutputChannels;
            model_DataLength = _model_DataLength;
            model_SampleRate = _model_SampleRate;
            _tensorFormat = _model_TensorFormat;
            model_InputTensor = _model_InputTensor;
            model_needsReshape = _model_needsReshape;
            model_inputN = _model_inputN;
            model_OutputN = _model_outputN;
        }

        private string _toNativeSeparators(string path)
        {
            return System.IO.Path.GetFullPath(path);
        }
        /// <summary>
        /// Initialize the OpenVINO model runner.
        /// </summary>
        /// <returns></returns>
        public bool Init(string modelPath = "")
        {
            if (modelPath=="")
                modelPath = DefaultModelPath;
            string appExePath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            // The token is substituted and GetFullPath makes the result absolute with platform
            // separators.
            var modelLocation = _toNativeSeparators(modelPath.Replace("{AppExe}", appExePath));

            if (_core == null)
                _core = new OpenVinoSharp.Core();

            // Init again (a stream reset) releases what the last Init made, and the new model
            // takes its own Fit.
            _inferRequest?.Dispose();
            _compiledModel?.Dispose();
            _model?.Dispose();
            _inferRequest = null;
            _compiledModel = null;
            _fitCalled = false;

            try
            {
                // The earlier objects are already disposed, so a failed read leaves Initialized
                // false.
                _model = _core.read_model(modelLocation);
            }
            catch (Exception)
            {
                _lastError = "Error reading model";
                return false;
            }

            /* Get model input and output information. */
            var inputN = _model.inputs_size;
            var outputN = _model.outputs_size;
            
            PartialShape model_input_shape;
            if (model_InputTensor != "")
                model_input_shape = _model.get_input(model_InputTensor).partial_shape;
            else
                model_input_shape = _model.input.partial_shape;

            if (model_needsReshape)
            {
                // With the defaults this is [1, 196608, 2], batch size first.
                PartialShape target_input_shape = new PartialShape(3, new long[] { 1, DataLengthSamples, InputChannels});//1 is minibatchSIZE

                if (_tensorFormat == TensorFormat_1D_Enum.NCW)
                {//oneDNN Optimization
                    // NCW swaps the last two axes, giving [1, 2, 196608] with the defaults.
                    target_input_shape = new PartialShape(3, new long[] { 1, InputChannels, DataLengthSamples });
                }
                if (inputN == 1)
                {
                    _model.reshape(target_input_shape);
                }
                else
                {
                    throw new System.Exception("Can't reshape a model with multiple inputs");
                }
            }

            /* Obtaining model input information through the API. */
            try
            {
                // The AUTO device lets OpenVINO pick the hardware.
                _compiledModel = _core.compile_model(_model, "AUTO");
            }
            catch(Exception)
            {
                _lastError = "Error compiling model";
                return false;
            }
            for(ulong j=0;j<inputN;j++)
            {//check the models
                using var input = _compiledModel.input(j);
            }
            for(ulong j=0;j<outputN;j++)
            {//do some sanity checks. no need to actually use model_outputN
                using var output = _compiledModel.output(j);
            }
            // All Run calls share this single request, which is why Run is not thread-safe.
            _inferRequest = _compiledModel.create_infer_request();

            return true;
        }

        /// <summary>
        /// Safety net. Not thread-safe!!
        /// </summary>
        /// <param name="inputTensor"></param>
        /// <returns></returns>
        public bool Fit(float[] inputTensor)
        {
            if (_compiledModel == null || _inferRequest == null)
            {
                throw new System.Exception("Init not called");
            }
            // Fit is allowed once per Init.
            if (_fitCalled)
                throw new System.Exception("Fit already called");                

            // The tensor is not used; only the flag changes, and the next Init clears it.
            _fitCalled = true;
            return true;
        }
        /// <summary>
        /// Runs the OpenVINO model
        /// Not thread-safe. Use only from one thread at a time
        /// </summary>
        /// <param name="inputTensor"></param>
        /// <param name="outputTensor"></param>
        /// <returns></returns>
        public bool Run(float[] inputTensor, ref float[] outputTensor)
        {
            // Returns false instead of throwing, unlike Fit.
            if (_compiledModel == null || _inferRequest == null)
            {
                return false;
            }
            
            using Tensor input_tensor1 = _inferRequest.get_input_tensor(model_inputN);
            // With the default reshape, the input holds 1 × 196608 × 2 = 393216 floats.
            input_tensor1.data = inputTensor;
            
            _inferRequest.infer();

            using Tensor out_tensor1 = _inferRequest.get_output_tensor(model_OutputN);

            // outputTensor is reassigned to the array get_data returns, sized by the output
            // tensor's element count.
            outputTensor = out_tensor1.get_data<float>((int)out_tensor1.size);

            return true;
        }

        public bool Run_wLock(float[] inputTensor, ref float[] outputTensor)
        {
            // Locking this wrapper serializes concurrent Run calls on it.
            lock (this)
            {
                return Run(inputTensor, ref outputTensor);
            }
        }

        /// <summary>
        /// Returns true only after Init has compiled the model and created the request.
        /// </summary>
        public bool IsReady()
        {
            if (_compiledModel == null || _inferRequest == null)
            {
                return false;
            }
            else
                return true;
        }
    }
}
