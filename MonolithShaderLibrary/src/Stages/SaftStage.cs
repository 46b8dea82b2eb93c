/*
 * Reconstructs the output voxel volume from the complex envelope buffer in a single GPU dispatch.
 * Init compiles saft.comp with the signal grid, the voxel grid Nx, Ny, Nz and fixed constants
 * baked in as #defines, so it must be rerun whenever any of these change. Process binds the
 * envelope, map and output buffers and sets the step sizes, speed and sampling frequency as
 * uniforms. Those uniforms can change between calls without recompiling.
 */
using System.Reflection;

using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace MonolithShaderLibrary.Stages
{
    /// <summary>
    /// Physical settings, in mm, mm/s and Hz as MonolithConfig gives them, passed to the shader as
    /// uniforms on each call.
    /// </summary>
    public interface ISaftStageParameters
    {
        float SaftReconstructionStep_mm { get; }
        float SaftSignalStepX_mm { get; }
        float SaftSignalStepY_mm { get; }
        float SaftSpeed { get; }
        float SaftFrequency { get; }
    }
    public class SaftStage : StageBase
    {
        private const int Z_ADD = 200;
        private const float COS_DIR = 0.9848f;
        private const string COS_DIR_str = "0.9848";
        private const int TDEL = 12;

        protected ComputeShaderProgram _program;

        protected ProcessingWorkGroup2D _pwg;

        protected int _signalCountX;
        protected int _signalCountY;
        protected int _signalLength;
        protected int _Nx;
        protected int _Ny;
        protected int _Nz;

        public SaftStage(IInputDataParameters parametersIn, IOutputDataParameters parametersOut)
        {
            _signalCountX = parametersIn.SignalCountX;
            _signalCountY = parametersIn.SignalCountY;
            _signalLength = parametersIn.SignalLength;
            _Nx = parametersOut.Nx;
            _Ny = parametersOut.Ny;
            // Voxel counts are copied at construction, so a later RecStep change takes effect only
            // through a new stage built by the handler's Init.
            _Nz = parametersOut.Nz;
        }

        public override void Init()
        {
            base.Init();
            // The x and y work groups span the Nx by Ny voxel columns.
            _pwg = new ProcessingWorkGroup2D(_Nx, _Ny);
            CalculateWorkGroup(_pwg);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string src = "";
            src += string.Format("#define SIGNAL_COUNT_X {0}\n", _signalCountX);
            src += string.Format("#define SIGNAL_COUNT_Y {0}\n", _signalCountY);
            src += string.Format("#define SIGNAL_LENGTH {0}\n", _signalLength);
            src += string.Format("#define NX {0}\n", _Nx);
            src += string.Format("#define NY {0}\n", _Ny);
            src += string.Format("#define NZ {0}\n", _Nz);
            src += string.Format("#define Z_ADD {0}\n", Z_ADD);
            // Inserted as text so the shader receives this exact literal.
            src += "#define COS_DIR " + COS_DIR_str + "\n";
            src += string.Format("#define TDEL {0}\n", TDEL);

            src += ShaderSource(assembly, "saft.comp");
            if (_program != null) { _program.Dispose(); }
            _program = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
        }
        public void Process(StorageBufferObject inputBuffer, StorageBufferObject mapBuffer, StorageBufferObject outputBuffer, ISaftStageParameters parameters)
        {
            _program.Enable();
            inputBuffer.EnableBinding(0);
            mapBuffer.EnableBinding(1);
            outputBuffer.EnableBinding(2);
            _program.SetUniform("u_recStep", parameters.SaftReconstructionStep_mm);
            _program.SetUniform("u_signalStepX", parameters.SaftSignalStepX_mm);
            _program.SetUniform("u_signalStepY", parameters.SaftSignalStepY_mm);
            _program.SetUniform("u_speed", parameters.SaftSpeed);
            _program.SetUniform("u_frequency", parameters.SaftFrequency);
            _program.SetUniform("u_dummy", 0);
            // z dispatches Nz groups, one layer of groups per voxel depth index.
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, _Nz);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program.Disable();
        }
        public void Dispose()
        {
            if (_program != null) _program.Dispose();
        }
    }
}
