// Stand-in for OpenVINO's C# API (OpenVinoSharp), which no registry here serves. It has only the
// members that AIStreamEngine.ML.OpenVINOModelWrapper calls, and hands the real work on to ONNX
// Runtime: it reads and runs .onnx models with float tensors on the CPU, whatever device is named.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace OpenVinoSharp
{
    public class Core
    {
        /// <summary>Throws when the file is missing or is not a model ONNX Runtime can load.</summary>
        public Model read_model(string modelPath)
        {
            return new Model(new InferenceSession(modelPath));
        }

        public CompiledModel compile_model(Model model, string deviceName)
        {
            return new CompiledModel(model);
        }
    }

    public class PartialShape
    {
        internal readonly long[] Dims;

        /// <summary>A dimension of -1 is dynamic.</summary>
        public PartialShape(long rank, long[] dims)
        {
            if (dims.Length != rank)
                throw new ArgumentException("rank " + rank + " does not fit " + dims.Length + " dimensions");
            Dims = (long[])dims.Clone();
        }

        public string to_string()
        {
            return "[" + string.Join(",", Dims.Select(d => d < 0 ? "?" : d.ToString())) + "]";
        }
    }

    public class Node : IDisposable
    {
        public string name { get; }
        public PartialShape partial_shape { get; internal set; }

        internal Node(string name, PartialShape shape)
        {
            this.name = name;
            partial_shape = shape;
        }

        public void Dispose()
        {
        }
    }

    public class Model : IDisposable
    {
        internal readonly InferenceSession Session;
        internal readonly List<Node> Inputs;
        internal readonly List<Node> Outputs;

        internal Model(InferenceSession session)
        {
            Session = session;
            Inputs = session.InputMetadata.Select(m => ToNode(m.Key, m.Value)).ToList();
            Outputs = session.OutputMetadata.Select(m => ToNode(m.Key, m.Value)).ToList();
        }

        private static Node ToNode(string name, NodeMetadata metadata)
        {
            var dims = metadata.Dimensions.Select(d => (long)d).ToArray();
            return new Node(name, new PartialShape(dims.Length, dims));
        }

        public ulong inputs_size => (ulong)Inputs.Count;
        public ulong outputs_size => (ulong)Outputs.Count;

        /// <summary>The model's only input; throws when it has another number of inputs.</summary>
        public Node input => Inputs.Single();

        public Node get_input(string tensorName)
        {
            return Inputs.First(i => i.name == tensorName);
        }

        /// <summary>Fixes the only input's shape; its rank and its fixed dimensions must fit.</summary>
        public void reshape(PartialShape shape)
        {
            var current = input.partial_shape.Dims;
            if (current.Length != shape.Dims.Length || current.Where((d, i) => d >= 0 && d != shape.Dims[i]).Any())
                throw new ArgumentException("can't reshape " + input.partial_shape.to_string() + " to " + shape.to_string());
            input.partial_shape = shape;
        }

        /// <summary>Releases the ONNX Runtime session.</summary>
        public void Dispose()
        {
            Session.Dispose();
        }
    }

    public class CompiledModel : IDisposable
    {
        internal readonly Model Model;

        internal CompiledModel(Model model)
        {
            Model = model;
        }

        public Node input(ulong index)
        {
            return Model.Inputs[(int)index];
        }

        public Node output(ulong index)
        {
            return Model.Outputs[(int)index];
        }

        public InferRequest create_infer_request()
        {
            return new InferRequest(Model);
        }

        /// <summary>
        /// Does nothing in this stub, unlike OpenVINO, whose CompiledModel releases its native
        /// compiled model. Here the ONNX Runtime session goes away only through Model.Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class InferRequest : IDisposable
    {
        private readonly Model _model;
        private readonly Tensor[] _inputs;
        private Tensor[] _outputs = new Tensor[0];

        internal InferRequest(Model model)
        {
            _model = model;
            _inputs = model.Inputs.Select(i => new Tensor(i.partial_shape.Dims)).ToArray();
        }

        public Tensor get_input_tensor(ulong index)
        {
            return _inputs[index];
        }

        public Tensor get_output_tensor(ulong index)
        {
            return _outputs[index];
        }

        public void infer()
        {
            var feeds = _model.Inputs.Select((input, i) => NamedOnnxValue.CreateFromTensor(input.name,
                new DenseTensor<float>(_inputs[i].Data, _inputs[i].Shape.Select(d => (int)d).ToArray()))).ToList();
            using (var results = _model.Session.Run(feeds))
            {
                _outputs = results.Select(r =>
                {
                    var tensor = r.AsTensor<float>();
                    return new Tensor(tensor.Dimensions.ToArray().Select(d => (long)d).ToArray(), tensor.ToArray());
                }).ToArray();
            }
        }

        public void Dispose()
        {
        }
    }

    public class Tensor : IDisposable
    {
        internal readonly long[] Shape;
        internal float[] Data;

        internal Tensor(long[] shape, float[] data = null)
        {
            Shape = shape;
            Data = data ?? new float[size];
        }

        /// <summary>Element count of the shape; 0 while a dimension is dynamic.</summary>
        public ulong size => Shape.Any(d => d < 0) ? 0 : (ulong)Shape.Aggregate(1L, (a, d) => a * d);

        public float[] data
        {
            set
            {
                if ((ulong)value.Length != size)
                    throw new ArgumentException("data holds " + value.Length + " values, the tensor " + size);
                Data = value;
            }
        }

        public T[] get_data<T>(int length)
        {
            var result = new T[length];
            Array.Copy(Data, result, length);
            return result;
        }

        public void Dispose()
        {
        }
    }
}
