/*
 * Init compiles the embedded hilbert.comp shader for one fixed signal length, and Process runs it
 * once over every sample of every signal. Init lays a 2D work group over the samples (X) and the
 * signals (Y). It puts the signal length in front of the shader text as a define, then compiles
 * the program and replaces any earlier one. Process binds the input to slot 0 and the output to
 * slot 1, dispatches, and sets a storage barrier. Init must run before Process.
 */
using System.Reflection;

using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace FundamentalFunctionShaderLabrary.HilbertEnvelope
{
    /// <summary>
    /// Analytic signal of each of signalCount signals: writes interleaved re/im pairs, re the
    /// sample itself and im its discrete Hilbert transform within the signal.
    /// </summary>
    public class HilbertStage : StageBase
    {
        protected ComputeShaderProgram _program;

        protected ProcessingWorkGroup2D _pwg;

        protected int _signalCount;
        protected int _signalLength;
        public HilbertStage(int signalCount, int signalLength)
        {
            _signalCount = signalCount;
            _signalLength = signalLength;
        }

        public override void Init()
        {
            base.Init();
            // X runs along a signal's samples and Y across the signals, so one invocation covers
            // one sample of one signal.
            _pwg = new ProcessingWorkGroup2D(_signalLength, _signalCount);
            CalculateWorkGroup(_pwg);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string src = "";
            // The length is fixed when the shader compiles, so a stage built for one length must
            // be initialised again before it can handle another.
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += ShaderSource(assembly, "hilbert.comp");
            // Calling Init again disposes the earlier program before a new one is created.
            if (_program != null) { _program.Dispose(); }
            _program = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
        }
        public void Process(StorageBufferObject inputBuffer, StorageBufferObject outputBuffer)
        {
            _program.Enable();
            inputBuffer.EnableBinding(0);
            outputBuffer.EnableBinding(1);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);
            // The barrier makes the output writes visible to later shader reads of the output
            // buffer.
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program.Disable();
        }
        public void Dispose()
        {
            if (_program != null) _program.Dispose();
        }
    }
}
