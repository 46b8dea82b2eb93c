/*
 * Normalizes the signals in place in the shared data buffer and hands back one float total. Init
 * compiles three compute programs, with sizes prepended as #define lines, and allocates a
 * per-signal statistics buffer. Process then dispatches the programs in order on the current GL
 * context, rebinding buffers to the slots each pass uses, and reads back slot 0. Init must run
 * before Process.
 */
using System.Reflection;
using System.Diagnostics;

using OpenTK;
using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace MonolithShaderLibrary.Stages
{
    /// <summary>
    /// Three passes: per-signal statistic, per-sample normalization, then a reduction of all signal
    /// values into slot 0.
    /// </summary>
    public class NormalizationStage : 
        StageBase
    {
        private StorageBufferObject _stdBuffer;
        protected ComputeShaderProgram _program1;
        protected ComputeShaderProgram _program2;
        protected ComputeShaderProgram _program3;

        protected ProcessingWorkGroup2D _pwg;

        protected int _signalCount;
        protected int _signalLength;
        public NormalizationStage(IInputDataParameters parameters)
        {
            // Sizes are captured once, here. Init only reuses them, so other dimensions need a new
            // instance, which the handler's Init creates.
            _signalCount = parameters.SignalCountX * parameters.SignalCountY;
            _signalLength = parameters.SignalLength;
        }

        public override void Init()
        {
            base.Init();
            if (_stdBuffer != null) { _stdBuffer.Dispose(); }
            // Slot 0 receives the total and slots 1 to N hold per-signal values, hence 1 +
            // signalCount.
            _stdBuffer = StorageBufferObject.CreateEmptyFloat(1 + _signalCount);

            // The 2D grid spans samples along X and signals along Y. CalculateWorkGroup fills in
            // the local sizes and group counts that program2 is compiled and dispatched with.
            _pwg = new ProcessingWorkGroup2D(_signalLength, _signalCount);
            CalculateWorkGroup(_pwg);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string src = "";
            // The #define goes before the shader text, so SIGNAL_LENGTH is a compile-time constant
            // inside normalization_1.comp.
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += ShaderSource(assembly, "normalization_1.comp");
            if (_program1 != null) { _program1.Dispose(); }
            // Single workgroup with one invocation per signal, bounded by the device workgroup
            // size limit.
            _program1 = ComputeShaderProgram.Create(src, _signalCount, 1, 1);

            src = "";
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += ShaderSource(assembly, "normalization_2.comp");
            if(_program2 != null) { _program2.Dispose(); }
            _program2 = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
            src = "";
            src += string.Format("#define SIGNAL_COUNT {0}\n", _signalCount);
            src += ShaderSource(assembly, "normalization_3.comp");
            if(_program3 != null) { _program3.Dispose(); }
            // A single invocation in a single group, so one thread performs the whole reduction
            // into slot 0.
            _program3 = ComputeShaderProgram.Create(src, 1, 1, 1);
        }
        public void Process(StorageBufferObject dataBuffer, StorageBufferObject mapBuffer, out float stdSum)
        {
            _program1.Enable();
            dataBuffer.EnableBinding(0);
            mapBuffer.EnableBinding(1);
            _stdBuffer.EnableBinding(2);
            // One group is enough because program1's local size already spans every signal.
            GL.DispatchCompute(1, 1, 1);
            // Makes the per-signal values in _stdBuffer visible to program2 before it reads them.
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program1.Disable();

            _program2.Enable();
            // Slot numbers differ per program. _stdBuffer moves from slot 2 to 0 and the data from
            // 0 to 1, so buffers are rebound after each Enable.
            _stdBuffer.EnableBinding(0);
            dataBuffer.EnableBinding(1);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);

            // Both programs are disabled only after the barrier, so ReadFloats sees the reduction
            // result.
            _program3.Enable();
            _stdBuffer.EnableBinding(0);
            GL.DispatchCompute(1, 1, 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program2.Disable();
            _program3.Disable();
            // Reading back to the CPU stalls until the GPU work is done.
            stdSum = _stdBuffer.ReadFloats(0, 1)[0];
        }
        public void Dispose()
        {
            // The null checks let Dispose run before Init has created anything.
            if (_stdBuffer != null) _stdBuffer.Dispose();
            if (_program1 != null) _program1.Dispose();
            if (_program2 != null) _program2.Dispose();
            if (_program3 != null) _program3.Dispose();
        }
    }
}
