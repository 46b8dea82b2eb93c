/*
 * Wraps one OpenGL compute shader object: the constructor creates it, CreateFromString loads the
 * source and compiles it, and a failed compile reads the info log, deletes the shader and throws
 * with the log appended. Every GL call here acts on the context that is current on the calling
 * thread.
 */
using System;

using OpenTK.Graphics.OpenGL;



namespace ShaderCommonLibrary
{
    public class ComputeShader
    {
        public int ID { get; protected set; }

        protected ComputeShader()
        {
            this.ID = GL.CreateShader(ShaderType.ComputeShader);
        }

        /// <summary>
        /// Returns a compiled shader owned by the caller; ComputeShaderProgram.Link disposes it
        /// after a successful link.
        /// </summary>
        public static ComputeShader CreateFromString(string source)
        {
            var shader = new ComputeShader();
            GL.ShaderSource(shader.ID, source);
            // On failure the info log is read before the shader is deleted.
            if (!shader.Compile())
            {
                int length;
                GL.GetShader(shader.ID, ShaderParameter.InfoLogLength, out length);
                string log = length > 0 ? " Log: " + GL.GetShaderInfoLog(shader.ID) : "";
                shader.Dispose();
                throw new Exception("Failed to compile compute shader." + log);
            }

            return shader;
        }

        public void Dispose()
        {
            if (this.ID > 0)
            {
                GL.DeleteShader(this.ID);
            }
        }

        protected bool Compile()
        {
            GL.CompileShader(ID);

            int isCompiled;
            GL.GetShader(this.ID, ShaderParameter.CompileStatus, out isCompiled);

            // Zero means compilation failed; the caller reads the log and deletes the shader.
            if (isCompiled == 0)
            {
                return false;
            }

            return true;
        }
    }
}
