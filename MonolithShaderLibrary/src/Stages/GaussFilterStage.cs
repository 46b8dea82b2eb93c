/*
 * Band-filters every signal in place with a sine-modulated Gaussian kernel in three GPU passes.
 * The first pass applies the 128-tap kernel to the input and writes the result into _tmpBuffer.
 * The second derives one value per signal into _stdBuffer. The third reads both buffers and writes
 * the result back over the input buffer. IGaussScalarStageParameters supply the frequencies that
 * shape the kernel, which is recomputed and uploaded on every Process call.
 */
using System;
using System.Linq;
using System.Reflection;

using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace MonolithShaderLibrary.Stages
{
    /// <summary>
    /// Shared by GaussFilterStage and GaussEnvelopeStage to shape their Gaussian kernels.
    /// </summary>
    public interface IGaussScalarStageParameters
    {
        float GaussADCFreqency { get; }
        float GuassSignalFrequency { get; }
        bool GaussFilterBandwidth100pc { get; }
    }
    public class GaussFilterStage : 
        StageBase
    {
        protected const int FILTER_LENGTH = 128;
        protected StorageBufferObject _gptfBuffer;
        protected StorageBufferObject _tmpBuffer;
        protected StorageBufferObject _stdBuffer;
        protected ComputeShaderProgram _program1;
        protected ComputeShaderProgram _program2;
        protected ComputeShaderProgram _program3;

        protected ProcessingWorkGroup2D _pwg;

        protected int _signalCount;
        protected int _signalLength;
        public GaussFilterStage(IInputDataParameters parameters)
        {
            _signalCount = parameters.SignalCountX * parameters.SignalCountY;
            _signalLength = parameters.SignalLength;
        }

        public override void Init()
        {
            base.Init();
            if (_gptfBuffer != null) { _gptfBuffer.Dispose(); }
            // One real tap per float, 128 in all.
            _gptfBuffer = StorageBufferObject.CreateEmptyFloatStatic(FILTER_LENGTH);
            if (_tmpBuffer != null) { _tmpBuffer.Dispose(); }
            // Same layout as the input: one float per sample of every signal.
            _tmpBuffer = StorageBufferObject.CreateEmptyFloat(_signalCount * _signalLength);
            if (_stdBuffer != null) { _stdBuffer.Dispose(); }
            // One float per signal.
            _stdBuffer = StorageBufferObject.CreateEmptyFloat(_signalCount);

            _pwg = new ProcessingWorkGroup2D(_signalLength, _signalCount);
            CalculateWorkGroup(_pwg);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string src = "";
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += string.Format("#define FILTER_LENGTH {0}\n", FILTER_LENGTH);
            // Evaluates to 128 - 64 - 1 = 63.
            src += string.Format("#define FILTER_SHIFT {0}\n", FILTER_LENGTH - FILTER_LENGTH / 2 - 1);
            src += ShaderSource(assembly, "gauss_filter_1.comp");
            if (_program1 != null) { _program1.Dispose(); }
            _program1 = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);

            src = "";
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += ShaderSource(assembly, "gauss_filter_2.comp");
            if (_program2 != null) { _program2.Dispose(); }
            // The whole signal count is this shader's work-group size, and Process dispatches a
            // single group. That gives one invocation per signal, and the signal count must fit
            // the GPU's per-group invocation limit.
            _program2 = ComputeShaderProgram.Create(src, _signalCount, 1, 1);

            src = "";
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += ShaderSource(assembly, "gauss_filter_3.comp");
            if (_program3 != null) { _program3.Dispose(); }
            _program3 = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
        }

        public void Process(StorageBufferObject inputBuffer, StorageBufferObject mapBuffer, IGaussScalarStageParameters parameters)
        {
            float[] ftf = CalculateTransferFunction(parameters);
            _gptfBuffer.Update<float>(ftf);

            _program1.Enable();
            inputBuffer.EnableBinding(0);
            mapBuffer.EnableBinding(1);
            _gptfBuffer.EnableBinding(2);
            _tmpBuffer.EnableBinding(3);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);
            // Each barrier makes one pass's writes visible to the next pass that reads them.
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program1.Disable();

            _program2.Enable();
            _tmpBuffer.EnableBinding(0);
            mapBuffer.EnableBinding(1);
            _stdBuffer.EnableBinding(2);
            GL.DispatchCompute(1, 1, 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program2.Disable();

            _program3.Enable();
            _tmpBuffer.EnableBinding(0);
            _stdBuffer.EnableBinding(1);
            // The third pass writes over the input, so later stages find the filtered signals in
            // the same buffer.
            inputBuffer.EnableBinding(2);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program3.Disable();
        }

        /// <summary>
        /// w(l) = exp{-l^2 / (2*sigma^2)} * sin{w0 * l}
        /// l = -63, -62, ... , 63, 64
        /// </summary>
        /// <returns>[0] <-> condition w(-N). [-1] <-> condition w(N)</returns>
        protected float[] CalculateTransferFunction(IGaussScalarStageParameters parameters)
        {
            float[] toReturn = new float[FILTER_LENGTH];
            float fNorm = parameters.GuassSignalFrequency / parameters.GaussADCFreqency;
            float k = parameters.GaussFilterBandwidth100pc ? 1 : 0.5f;
            float mu = -3;// -3 дБ
            float mu1 = (float)Math.Pow(10, mu / 20);
            // Uses the same -3 dB bandwidth math as the envelope stage: with fNorm 0.05 and k 1,
            // sigma2 comes out at about 28.
            float bEta = -1 * k * k * fNorm * fNorm / (8 * (float)Math.Log(mu1));
            float sigma2 = 1 / (float)(4 * Math.PI * Math.PI * bEta);
            int lower = -1 * FILTER_LENGTH / 2 + 1;
            for (int i = 0; i < FILTER_LENGTH; i++)
            {
                float l = lower + i;
                float w1 = (float)Math.Exp(-l * l / (2 * sigma2));
                float w2 = 2 * (float)Math.PI * fNorm * l;
                // Only the sine component is kept, so the kernel is real-valued.
                toReturn[i] = w1 * (float)Math.Sin(w2);
            }
            // After reversal, index 0 holds the tap for l = 64 and index 127 holds the tap for l =
            // -63.
            toReturn = toReturn.Reverse().ToArray();
            return toReturn;
        }
        public void Dispose()
        {
            if (_gptfBuffer != null) _gptfBuffer.Dispose();
            if (_tmpBuffer != null) _tmpBuffer.Dispose();
            if (_stdBuffer != null) _stdBuffer.Dispose();
            if (_program1 != null) _program1.Dispose();
            if (_program2 != null) _program2.Dispose();
            if (_program3 != null) _program3.Dispose();
        }
    }
}
