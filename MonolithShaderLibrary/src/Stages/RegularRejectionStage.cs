/*
 * Computes one value per sample index across all signals, then applies it to every signal in
 * place, in two GPU passes. The first pass has the signal count, RANGE and DataCount compiled in,
 * reads the data and the map, and writes _sumBuffer. The second pass covers samples by signals,
 * reads _sumBuffer and rewrites the data buffer.
 */
using System;
using System.Linq;
using System.Reflection;

using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace MonolithShaderLibrary.Stages
{
    public class RegularRejectionStage : 
        StageBase
    {
        private const int RANGE = 1499;

        private StorageBufferObject _sumBuffer;
        protected ComputeShaderProgram _program1;
        protected ComputeShaderProgram _program2;

        protected ProcessingWorkGroup1D _lengthPwg;
        protected ProcessingWorkGroup2D _pwg;

        protected int _signalCount;
        protected int _signalLength;
        protected int _dataCount;
        public RegularRejectionStage(IInputDataParameters parameters)
        {
            _signalCount = parameters.SignalCountX * parameters.SignalCountY;
            _signalLength = parameters.SignalLength;
            _dataCount = parameters.DataCount;
        }

        public override void Init()
        {
            base.Init();
            if (_sumBuffer != null) { _sumBuffer.Dispose(); }
            // One float per sample index, shared by all signals.
            _sumBuffer = StorageBufferObject.CreateEmptyFloat(_signalLength);

            _lengthPwg = new ProcessingWorkGroup1D(_signalLength);
            CalculateWorkGroup(_lengthPwg);
            _pwg = new ProcessingWorkGroup2D(_signalLength, _signalCount);
            CalculateWorkGroup(_pwg);
            Assembly assembly = Assembly.GetExecutingAssembly();

            string src = "";
            src += string.Format("#define SIGNAL_COUNT {0}\n", _signalCount);
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += string.Format("#define RANGE {0}\n", RANGE);
            src += string.Format("#define DATA_COUNT {0}\n", _dataCount);
            src += ShaderSource(assembly, "rejection_1.comp");
            if (_program1 != null) { _program1.Dispose(); }
            // One-dimensional dispatch sized to cover every sample index.
            _program1 = ComputeShaderProgram.Create(src, _lengthPwg.Size, 1, 1);

            // The second shader needs only the signal length; its dispatch covers samples by
            // signals.
            src = string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += ShaderSource(assembly, "rejection_2.comp");
            if (_program2 != null) { _program2.Dispose(); }
            _program2 = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
        }
        public void Process(StorageBufferObject dataBuffer, StorageBufferObject mapBuffer)
        {
            _program1.Enable();
            dataBuffer.EnableBinding(0);
            mapBuffer.EnableBinding(1);
            _sumBuffer.EnableBinding(2);
            GL.DispatchCompute(_lengthPwg.Count, 1, 1);
            // The barrier ensures the second pass reads complete values from _sumBuffer.
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program1.Disable();

            _program2.Enable();
            _sumBuffer.EnableBinding(0);
            dataBuffer.EnableBinding(1);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program2.Disable();
        }
        public void Dispose()
        {
            if (_sumBuffer != null) _sumBuffer.Dispose();
            if (_program1 != null) _program1.Dispose();
            if( _program2 != null) _program2.Dispose();
        }
    }
}
