/*
 * Runs a loaded model as the per-block processing of LargeBlockStream, converting between
 * interleaved audio and the model's tensor layout. Init must succeed before the stream is read. It
 * sets the channel counts and block sizes that the base class uses to cut and fade blocks.
 */
using AIStreamEngine.ML;
using System;

namespace AIStreamEngine.DataFlow
{
    public class TensorFlowModelStream : LargeBlockStream
    {
        ITensorFlowModelWrapper _model;

        public string errorStr;

        /// <summary>
        /// When set, a small constant is added to every input value before the model runs.
        /// </summary>
        public bool addNoise = true;

        public bool Init(ITensorFlowModelWrapper model, bool reset)
        {
            this._model = model;

            // The model is initialized again only if it is not ready or a reset is asked for.
            bool performInit = !_model.IsReady() | reset;
            if (performInit)
            {
                if (_model.Init("") == false)
                {
                    this.errorStr = this._model.errorMessage;
                    return false;
                }
            }

            // Both formats must match the model's sample rate; the channel counts come from the
            // model.
            _srcAudioFormat.Channels = _model.InputChannels; // otherwise, user needs to manually configure streamformats if they implement interface
            if (_model.DataSampleRate != this._srcAudioFormat.SampleRate)
            {
                errorStr = "model samplerate != src Sample Rate";
                return false;
            }

            this._outAudioFormat.Channels = _model.OutputChannels;
            if (_model.DataSampleRate != this._outAudioFormat.SampleRate)
            {
                errorStr = "model samplerate != output Sample Rate";
                return false;
            }

            // Block length comes from the model. The overlap keeps its current value when the
            // model reports -1.
            this.grabSize = _model.DataLengthSamples;

            if (_model.DataTrimSize != -1)
            {
                this.trimSize = _model.DataTrimSize;
            }

            // Only after a fresh init, the model's Fit is run once on an all-zero block of the
            // input size.
            float[] testData = new float[grabSize * this._srcAudioFormat.Channels];
            if (performInit)
            {
                _model.Fit(testData);
            }

            return true;
        }

        protected override float[] _processPCMData(float[] pcmData)
        {
            if (_model == null)
            {
                throw new Exception("Model not set");
            }

            // In NWC layout the input array itself is returned, so the added offset also changes
            // the caller's array.
            float[] inputTensor = _convertArrayToTensor(pcmData);

            float[] outTensor = new float[grabSize * this._outAudioFormat.Channels];

            if (addNoise)
            {
                for (int i = 0; i < inputTensor.Length; i++)
                {
                    inputTensor[i] = inputTensor[i] + 0.00001f;
                }
            }

            // The model writes into outTensor, which holds grabSize frames times the output
            // channel count.
            _model.Run_wLock(inputTensor, ref outTensor);

            return _convertTensorToArray(outTensor);
        }

        /// <summary>
        /// NWC matches the interleaved layout and is passed through. Any other layout is transposed
        /// to channel-major. Example with 2 channels and N frames: data[i*2 + j] goes to output[j*N
        /// + i].
        /// </summary>
        private float[] _convertArrayToTensor(float[] data)
        {
            int channel = this._srcAudioFormat.Channels;
            int dataLength = grabSize;
            int batchSize = 1;

            if (data.Length != channel * dataLength)
            {
                throw new ArgumentException("Invalid input array");
            }

            if (_model.TensorFormat == TensorFormat_1D_Enum.NWC)
            {
                return data;
            }

            float[] output = new float[batchSize * dataLength * channel];
            for (int i = 0; i < dataLength; i++)
            {
                for (int j = 0; j < channel; j++)
                {
                    output[j * dataLength + i] = data[i * channel + j];
                }
            }

            return output;
        }

        /// <summary>
        /// The reverse of _convertArrayToTensor for the output channel count; channel-major data is
        /// interleaved again.
        /// </summary>
        private float[] _convertTensorToArray(float[] data)
        {
            int channel = this._outAudioFormat.Channels;
            int dataLength = grabSize;

            if (data.Length != channel * dataLength)
            {
                throw new ArgumentException("Invalid input array");
            }

            if (_model.TensorFormat == TensorFormat_1D_Enum.NWC)
            {
                return data;
            }

            float[] output = new float[channel * dataLength];
            for (int i = 0; i < dataLength; i++)
            {
                for (int j = 0; j < channel; j++)
                {
                    output[i * channel + j] = data[j * dataLength + i];
                }
            }

            return output;
        }
    }
}
