/*
 * Wraps one GL shader storage buffer whose size is fixed in bytes at creation. Every operation
 * binds the buffer to the general shader-storage target, works on it, and binds 0 again, so
 * nothing stays bound there afterwards. EnableBinding instead attaches it to a numbered binding
 * point that shaders address. The float and int factories take element counts and convert them to
 * bytes, while Create, CreateEmpty and Update take byte sizes.
 */
using System;
using System.Runtime.InteropServices;

using OpenTK.Graphics.OpenGL;



namespace ShaderCommonLibrary
{
    public class StorageBufferObject
    {
        private int _id;
        /// <summary>
        /// Size in bytes; reads derive element counts from it by dividing by the element size.
        /// </summary>
        private readonly int _size;

        protected StorageBufferObject(int size)
        {
            this._size = size;
            GL.GenBuffers(1, out this._id);
        }

        public static StorageBufferObject CreateEmpty(int size, BufferUsageHint usage)
        {
            var ssbo = new StorageBufferObject(size);
            ssbo.Enable();
            // A null data pointer allocates the storage without initializing it.
            GL.BufferData(BufferTarget.ShaderStorageBuffer, ssbo._size, IntPtr.Zero, usage);
            ssbo.Disable();

            return ssbo;
        }

        public static StorageBufferObject Create<T>(int size, T[] data, BufferUsageHint usage) where T : struct
        {
            var ssbo = new StorageBufferObject(size);
            ssbo.Enable();
            GL.BufferData(BufferTarget.ShaderStorageBuffer, ssbo._size, data, usage);
            ssbo.Disable();

            return ssbo;
        }



        public static StorageBufferObject CreateEmptyFloat(int size)
        {
            // Element count times four bytes: 256 floats allocate 1024 bytes.
            return CreateEmpty(size * sizeof(float), BufferUsageHint.DynamicCopy);
        }

        public static StorageBufferObject CreateEmptyFloatStatic(int size)
        {
            return CreateEmpty(size * sizeof(float), BufferUsageHint.StaticDraw);
        }



        public static StorageBufferObject CreateEmptyInt(int size)
        {
            return CreateEmpty(size * sizeof(int), BufferUsageHint.DynamicCopy);
        }

        public static StorageBufferObject CreateEmptyIntStatic(int size)
        {
            return CreateEmpty(size * sizeof(int), BufferUsageHint.StaticDraw);
        }

        public void Dispose()
        {
            if (this._id > 0)
            {
                GL.DeleteBuffers(1, ref this._id);
            }
        }

        public void Enable()
        {
            GL.BindBuffer(BufferTarget.ShaderStorageBuffer, this._id);
        }



        public void Disable()
        {
            GL.BindBuffer(BufferTarget.ShaderStorageBuffer, 0);
        }



        /// <summary>
        /// Binds to the indexed slot a shader declares with binding = index; a negative index does
        /// nothing.
        /// </summary>
        public void EnableBinding(int index)
        {
            if (index < 0)
            {
                return;
            }

            GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, index, this._id);
        }

        public static void DisableBinding(int index)
        {
            if (index < 0)
            {
                return;
            }

            GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, index, 0);
        }



        public void Clear()
        {
            this.Enable();
            // A null data pointer fills the whole buffer with zeros.
            GL.ClearBufferData(BufferTarget.ShaderStorageBuffer, PixelInternalFormat.R32f, PixelFormat.Red, All.Float, IntPtr.Zero);
            this.Disable();
        }


        public void Update<T>(T[] data) where T : struct
        {
            // Writes _size bytes from data, so the array must cover the whole buffer.
            this.Update(data, this._size);
        }


        public void Update<T>(T[] data, int size) where T : struct
        {
            this.Enable();
            GL.BufferSubData<T>(BufferTarget.ShaderStorageBuffer, IntPtr.Zero, size, data);
            this.Disable();
        }



        public float[] ReadFloats()
        {
            // Integer division drops a trailing partial float when _size is not a multiple of
            // four.
            return this.ReadFloats(0, this._size / sizeof(float));
        }



        public void ReadFloats(float[] data)
        {
            this.ReadFloats(data, 0, this._size / sizeof(float));
        }



        public float[] ReadFloats(int offset, int size)
        {
            var data = new float[size];

            this.ReadFloats(data, offset, size);

            return data;
        }



        /// <summary>
        /// offset is in bytes and size in floats; size is clamped to data.Length, so ReadFloats(0,
        /// 10) on a 4-float array maps 16 bytes. The mapped range is copied out and unmapped before
        /// the buffer is unbound.
        /// </summary>
        public void ReadFloats(float[] data, int offset, int size)
        {
            if (size > data.Length)
            {
                size = data.Length;
            }

            this.Enable();
            Marshal.Copy(GL.MapBufferRange(BufferTarget.ShaderStorageBuffer, (IntPtr) offset, size * sizeof(float), BufferAccessMask.MapReadBit), data, 0, size);
            GL.UnmapBuffer(BufferTarget.ShaderStorageBuffer);
            this.Disable();
        }



        public int[] ReadInts()
        {
            return this.ReadInts(0, this._size / sizeof(int));
        }



        public int[] ReadInts(int offset, int size)
        {
            this.Enable();
            // Unlike the float read, nothing clamps here, because the array is allocated to the
            // requested count; offset is again in bytes.
            var buf = GL.MapBufferRange(BufferTarget.ShaderStorageBuffer, (IntPtr) offset, size * sizeof(int), BufferAccessMask.MapReadBit);
            var data = new int[size];
            Marshal.Copy(buf, data, 0, data.Length);
            GL.UnmapBuffer(BufferTarget.ShaderStorageBuffer);
            this.Disable();

            return data;
        }
    }
}
