/*
 * Computes a complex, Gaussian-windowed envelope of every signal on the GPU. Init compiles
 * gauss_envelope.comp with the signal length and filter size baked in as #defines, and sizes a
 * two-dimensional dispatch over samples and signals. Process rebuilds the 128-tap complex kernel
 * from the current frequencies, uploads it and runs the shader. The shader reads the signals and
 * the map, and writes the complex output buffer.
 */
using System;
using System.Reflection;

using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace MonolithShaderLibrary.Stages
{
    public class GaussEnvelopeStage : StageBase
    {
        private const int FILTER_LENGTH = 128;


        private StorageBufferObject _gptfBuffer;
        private ComputeShaderProgram _program;

        protected ProcessingWorkGroup2D _pwg;

        protected int _signalCount;
        protected int _signalLength;
        public GaussEnvelopeStage(IInputDataParameters parameters)
        {
            _signalCount = parameters.SignalCountX * parameters.SignalCountY;
            _signalLength = parameters.SignalLength;
        }

        public override void Init()
        {
            base.Init();
            if (_gptfBuffer != null) { _gptfBuffer.Dispose(); }
            // Holds 128 complex taps as interleaved real and imaginary floats.
            _gptfBuffer = StorageBufferObject.CreateEmptyFloatStatic(2 * FILTER_LENGTH);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string src = "";
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += string.Format("#define FILTER_LENGTH {0}\n", FILTER_LENGTH);
            // Evaluates to -(128 / 2 - 2) = -62.
            src += string.Format("#define FILTER_SHIFT {0}\n", -1 * (FILTER_LENGTH / 2 - 2));

            src += ShaderSource(assembly, "gauss_envelope.comp");
            
            _pwg = new ProcessingWorkGroup2D(_signalLength, _signalCount);
            CalculateWorkGroup(_pwg);

            if (_program != null) { _program.Dispose(); }
            _program = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
        }
        public void Process(StorageBufferObject inputBuffer, StorageBufferObject mapBuffer, StorageBufferObject outputBuffer, IGaussScalarStageParameters parameters)
        {
            float[] ftf = CalculateTransferFunction(parameters);
            _gptfBuffer.Update<float>(ftf);

            _program.Enable();
            inputBuffer.EnableBinding(0);
            mapBuffer.EnableBinding(1);
            _gptfBuffer.EnableBinding(2);
            outputBuffer.EnableBinding(3);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);
            // The barrier makes the complex output written here visible to the SAFT stage that
            // reads it next.
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program.Disable();
        }

        /// <summary>
        /// w(l) = exp{-l^2 / (2*sigma^2)} * exp{j*w0*l}
        /// </summary>
        protected float[] CalculateTransferFunction(IGaussScalarStageParameters parameters)
        {
            float[] toReturn = new float[2 * FILTER_LENGTH];
            float fNorm = parameters.GuassSignalFrequency / parameters.GaussADCFreqency;
            float k = parameters.GaussFilterBandwidth100pc ? 1 : 0.5f;
            float mu = -3;// -3 дБ
            float mu1 = (float)Math.Pow(10, mu / 20);
            // mu1 = 10^(-3/20), about 0.708, and its log is negative, so bEta comes out positive.
            // Example: a 5 MHz signal at 100 MHz ADC gives fNorm 0.05; with k 1, bEta is about
            // 0.0025 / 2.763 = 0.000905 and sigma2 about 28, a width of about 5.3 samples. Setting
            // k to 0.5 makes sigma2 four times larger.
            float bEta = -1 * k * k * fNorm * fNorm / (8 * (float)Math.Log(mu1));
            float sigma2 = 1 / (float)(4 * Math.PI * Math.PI * bEta);
            // l runs from -63 at i 0 up to 64 at i 127.
            int lower = -1 * FILTER_LENGTH / 2 + 1;
            for (int i = 0; i < FILTER_LENGTH; i++)
            {
                int l = lower + i;
                float w1 = (float)Math.Exp(-l * l / (2 * sigma2));
                float w2 = 2 * (float)Math.PI * fNorm * l;
                // The even slot takes the cosine part and the odd slot the sine part of the same
                // tap.
                toReturn[2 * i] = w1 * (float)Math.Cos(w2);
                toReturn[2 * i + 1] = w1 * (float)Math.Sin(w2);
            }
            return toReturn;
        }
        public void Dispose()
        {
            if (_gptfBuffer != null) _gptfBuffer.Dispose();
            if (_program != null) _program.Dispose();
        }
    }
}
