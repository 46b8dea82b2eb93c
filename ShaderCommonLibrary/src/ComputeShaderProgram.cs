/*
 * Builds and drives a GL program that holds one compute shader. Create prefixes the caller's GLSL
 * with a version line and a local-size layout, compiles it through ComputeShader, attaches it and
 * links. A successful Link detaches and disposes every attached shader, so afterwards only the
 * linked program remains. _isLinked gates everything after that: Enable links on demand before
 * UseProgram, and the uniform setters do nothing until linking has succeeded. Uniform calls act on
 * the program currently in use, so Enable must come before SetUniform.
 */
using System;
using System.Collections.Generic;

using OpenTK.Graphics.OpenGL;



namespace ShaderCommonLibrary
{
    public class ComputeShaderProgram
    {
        /// <summary>
        /// Attached shaders keyed by their GL shader ID; emptied by a successful Link and by
        /// Dispose.
        /// </summary>
        private readonly Dictionary<int, ComputeShader> _shaders;

        private int _id;
        private bool _isLinked;



        protected ComputeShaderProgram()
        {
            this._id = GL.CreateProgram();
            this._shaders = new Dictionary<int, ComputeShader>();
        }

        public static ComputeShaderProgram Create(string compShaderSource, int sizeX = 1, int sizeY = 1, int sizeZ = 1)
        {
            string shaderSource = "";
            shaderSource += "#version 430\n\n";

            // With sizeX 16 and sizeY 16 this emits layout(local_size_x = 16, local_size_y = 16,
            // local_size_z = 1) in; the supplied source must therefore not begin with its own
            // #version line, which GLSL only allows first.
            shaderSource += $"layout(local_size_x = {sizeX}, local_size_y = {sizeY}, local_size_z = {sizeZ}) in;\n\n";
            shaderSource += compShaderSource;

            ComputeShader computeShader = ComputeShader.CreateFromString(shaderSource);

            ComputeShaderProgram program = new ComputeShaderProgram();
            program.AttachShader(computeShader);
            // A failed link leaves the program and its shader attached, so both are deleted here.
            try
            {
                program.Link();
            }
            catch
            {
                program.Dispose();
                throw;
            }

            return program;
        }

        public void Dispose()
        {
            foreach (ComputeShader shader in this._shaders.Values)
            {
                shader.Dispose();
            }
            this._shaders.Clear();

            if (this._id > 0)
            {
                GL.DeleteProgram(this._id);
            }
            // Zeroing the ID and clearing the dictionary make a second Dispose a no-op.
            this._id = 0;
            this._isLinked = false;
        }


        public void AttachShader(ComputeShader shader)
        {
            GL.AttachShader(this._id, shader.ID);
            // Dictionary.Add throws on a shader ID that is already attached; attaching also marks
            // the program as needing a new link.
            this._shaders.Add(shader.ID, shader);
            this._isLinked = false;
        }



        public void DetachShader(ComputeShader shader)
        {
            GL.DetachShader(this._id, shader.ID);
            this._shaders.Remove(shader.ID);
        }



        public void Link()
        {
            // With no attached shaders, including after an earlier successful link, nothing is
            // linked and _isLinked keeps its value.
            if (this._shaders.Count == 0)
            {
                return;
            }

            GL.LinkProgram(this._id);

            int linkSuccess;
            GL.GetProgram(this._id, GetProgramParameterName.LinkStatus, out linkSuccess);

            if (linkSuccess == 0)
            {
                string log;
                GL.GetProgramInfoLog(this._id, out log);
                throw new Exception(string.Format("Failed to link program: {0:x}. {1}", this._id, log));
            }

            // Values are copied first because DetachShader removes entries from the dictionary
            // being iterated.
            var toRemove = new List<ComputeShader>();
            toRemove.AddRange(this._shaders.Values);

            foreach (ComputeShader shader in toRemove)
            {
                this.DetachShader(shader);
                shader.Dispose();
            }
            toRemove.Clear();

            this._isLinked = true;
        }



        public void Enable()
        {
            if (!this._isLinked)
            {
                this.Link();
            }

            if (this._isLinked)
            {
                GL.UseProgram(this._id);
            }
        }



        public void Disable()
        {
            GL.UseProgram(0);
        }



        public int GetUniformLocation(string name)
        {
            if (!this._isLinked)
            {
                return -1;
            }

            return GL.GetUniformLocation(this._id, name);
        }



        public void SetUniform(string key, int value)
        {
            if (!this._isLinked)
            {
                return;
            }

            int location = this.GetUniformLocation(key);

            if (location >= 0)
            {
                GL.Uniform1(location, value);
            }
        }



        public void SetUniform(string key, float value)
        {
            if (!this._isLinked)
            {
                return;
            }

            int location = this.GetUniformLocation(key);

            if (location >= 0)
            {
                GL.Uniform1(location, value);
            }
        }



        public void SetUniform(string key, int count, int[] values)
        {
            if (!this._isLinked)
            {
                return;
            }

            int location = this.GetUniformLocation(key);

            if (location >= 0)
            {
                GL.Uniform1(location, count, values);
            }
        }
    }
}
