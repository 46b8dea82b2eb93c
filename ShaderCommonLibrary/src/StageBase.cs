/*
 * Picks compute work-group sizes that divide a problem size exactly, within the device limits.
 * Init reads those limits from the current GL context and must run first, on the thread that owns
 * the context; before it runs, MaxWorkGroupInvocations is 0 and every search falls back to size 1.
 * CalculateWorkGroup lists all divisors of each dimension, takes the largest allowed product, and
 * stores the size and the resulting group count. ShaderSource loads GLSL text from a file or an
 * embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using OpenTK;
using OpenTK.Graphics.OpenGL;



namespace ShaderCommonLibrary
{
    public abstract class StageBase
    {
        protected Vector3 MaxWorkGroupCount = Vector3.One;
        protected int _maxWorkGroupSizeX = 1;
        protected int _maxWorkGroupSizeY = 1;
        protected int _maxWorkGroupSizeZ = 1;
        protected int MaxWorkGroupInvocations;

        public virtual void Init()
        {
            int count_x, count_y, count_z;
            GL.GetInteger((GetIndexedPName)All.MaxComputeWorkGroupCount, 0, out count_x);
            GL.GetInteger((GetIndexedPName)All.MaxComputeWorkGroupCount, 1, out count_y);
            GL.GetInteger((GetIndexedPName)All.MaxComputeWorkGroupCount, 2, out count_z);
            MaxWorkGroupCount = new Vector3(count_x, count_y, count_z);

            GL.GetInteger((GetIndexedPName)All.MaxComputeWorkGroupSize, 0, out this._maxWorkGroupSizeX);
            GL.GetInteger((GetIndexedPName)All.MaxComputeWorkGroupSize, 1, out this._maxWorkGroupSizeY);
            GL.GetInteger((GetIndexedPName)All.MaxComputeWorkGroupSize, 2, out this._maxWorkGroupSizeZ);

            GL.GetInteger((GetPName)All.MaxComputeWorkGroupInvocations, out this.MaxWorkGroupInvocations);
        }

        /// <summary>
        /// Returns all positive divisors in ascending order, for example 12 gives 1, 2, 3, 4, 6,
        /// 12; zero or a negative number gives an empty list.
        /// </summary>
        protected List<int> FindNumberDividers(int number)
        {
            var dividers = new List<int>();

            for (int counter = 1; counter <= number; counter++)
            {
                if (number % counter == 0)
                {
                    dividers.Add(counter);
                }
            }

            return dividers;
        }

        protected void FindWorkGroupSize2D(int sizeX, int sizeY, out int groupSizeX, out int groupSizeY)
        {
            List<int> listX = this.FindNumberDividers(sizeX);
            List<int> listY = this.FindNumberDividers(sizeY);

            this.FindWorkGroupSize2D(listX, listY, this.MaxWorkGroupInvocations, this._maxWorkGroupSizeX, this._maxWorkGroupSizeY, out groupSizeX, out groupSizeY);
        }

        protected void CalculateWorkGroup(ProcessingWorkGroup2D workGroup)
        {
            // A zero field means no caller limit, so the device value read by Init applies.
            int maxInvocations = (workGroup.MaxInvocations == 0) ? this.MaxWorkGroupInvocations : workGroup.MaxInvocations;

            int maxX = (workGroup.MaxSizeX == 0) ? this._maxWorkGroupSizeX : workGroup.MaxSizeX;
            int maxY = (workGroup.MaxSizeY == 0) ? this._maxWorkGroupSizeY : workGroup.MaxSizeY;

            List<int> listX = this.FindNumberDividers(workGroup.DimX);
            List<int> listY = this.FindNumberDividers(workGroup.DimY);

            this.FindWorkGroupSize2D(listX, listY, maxInvocations, maxX, maxY, out var groupSizeX, out var groupSizeY);
            workGroup.SizeX = groupSizeX;
            workGroup.SizeY = groupSizeY;
            // Since sizes are divisors, Dim divided by size leaves no remainder; a dimension of
            // zero gives size 1 and count 0.
            workGroup.CountX = workGroup.DimX / groupSizeX;
            workGroup.CountY = workGroup.DimY / groupSizeY;
        }

        /// <summary>
        /// Keeps the first pair with the largest product under all three limits; y is the outer
        /// loop and the test is strict, so ties go to the smaller y. For 64 by 64 with 1024
        /// invocations and axis limits of 1024, y 16 with x 64 reaches 1024 first, giving size
        /// 64x16 and counts 1 and 4.
        /// </summary>
        protected void FindWorkGroupSize2D(List<int> x, List<int> y, int maxInvocations, int maxX, int maxY, out int groupSizeX, out int groupSizeY)
        {
            groupSizeX = 1;
            groupSizeY = 1;
            int max = 1;

            foreach (int testY in y)
            {
                foreach (int testX in x)
                {
                    int test = testX * testY;
                    if (test > max && test <= maxInvocations && testX <= maxX && testY <= maxY)
                    {
                        groupSizeX = testX;
                        groupSizeY = testY;
                        max = test;
                    }
                }
            }
        }

        protected void CalculateWorkGroup(ProcessingWorkGroup1D workGroup)
        {
            int maxInvocations = (workGroup.MaxInvocations == 0) ? this.MaxWorkGroupInvocations : workGroup.MaxInvocations;

            int max = (workGroup.MaxSize == 0) ? this._maxWorkGroupSizeX : workGroup.MaxSize;

            List<int> list = this.FindNumberDividers(workGroup.Dim);

            this.FindWorkGroupSize1D(list, maxInvocations, max, out var groupSize);
            workGroup.Size = groupSize;
            workGroup.Count = workGroup.Dim / groupSize;
        }

        /// <summary>
        /// Keeps the largest divisor within both limits; for Dim 3000 with limits of 1024 that is
        /// 1000, so Count becomes 3, and a prime above the limits gives size 1.
        /// </summary>
        protected void FindWorkGroupSize1D(List<int> x, int maxInvocations, int max, out int groupSize)
        {
            groupSize = 1;

            foreach (int test in x)
            {
                if (test > groupSize && test <= maxInvocations && test <= max)
                {
                    groupSize = test;
                }
            }
        }

        protected string ShaderSource(string filename)
        {
            // Relative path, resolved against the current working directory.
            using (StreamReader reader = new StreamReader(Path.Combine("Shaders", filename)))
            {
                return reader.ReadToEnd();
            }
        }

        protected string ShaderSource(Assembly assembly, string filename)
        {
            // Single throws unless exactly one resource name ends with filename.
            using (Stream stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(str => str.EndsWith(filename))))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
