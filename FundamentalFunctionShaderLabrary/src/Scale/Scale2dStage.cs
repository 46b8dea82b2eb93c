/*
 * Init compiles the embedded scale2d.comp shader with the column count built in, and Process
 * multiplies one buffer in place by a factor. The work group covers columns on X and rows on Y.
 * Process binds the buffer to slot 0, sets the factor as u_scale, dispatches, and sets a storage
 * barrier so later shader reads see the scaled values. Init must run before Process.
 */
using System.Reflection;

using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace FundamentalFunctionShaderLabrary.Scale
{
    /// <summary>
    /// Multiplies every float of a rows by columns array in place by one factor.
    /// </summary>
    public class Scale2dStage : StageBase
    {
        protected ComputeShaderProgram _program;

        protected ProcessingWorkGroup2D _pwg;

        protected int _rows;
        protected int _columns;
        public Scale2dStage(int rows, int columns)
        {
            _rows = rows;
            _columns = columns;
        }

        public override void Init()
        {
            base.Init();
            // Columns go on X and rows on Y, so each invocation handles one element of the rows by
            // columns array.
            _pwg = new ProcessingWorkGroup2D(_columns, _rows);
            CalculateWorkGroup(_pwg);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string src = "";
            // The column count is a compile-time constant of the shader, so a new width needs Init
            // to be called again.
            src += string.Format("#define COLUMNS {0}\n", _columns);
            src += ShaderSource(assembly, "scale2d.comp");
            if (_program != null) { _program.Dispose(); }
            _program = ComputeShaderProgram.Create(src, _pwg.SizeX, _pwg.SizeY, 1);
        }
        public void Process(StorageBufferObject buffer, float scale)
        {
            _program.Enable();
            buffer.EnableBinding(0);
            // The factor is set while the program is enabled, on every call, so one compiled stage
            // can scale by any value.
            _program.SetUniform("u_scale", scale);
            GL.DispatchCompute(_pwg.CountX, _pwg.CountY, 1);
            GL.MemoryBarrier(MemoryBarrierFlags.ShaderStorageBarrierBit);
            _program.Disable();
        }
        public void Dispose()
        {
            if (_program != null) _program.Dispose();
        }
    }
}
