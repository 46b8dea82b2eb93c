/*
 * Checks the GL helpers. One test runs SingleThreadWorker on its own. AddHandler shows a caller's
 * pattern: it creates a program and buffer on the worker, dispatches, reads the buffer back
 * through ReadFloatData between two worker calls, and then disposes both on the worker. The tests
 * confirm three things. Delegates queued behind a busy one all run. A one-group add shader returns
 * the expected sums. A shader compile error reaches the caller as an exception, and the same
 * handler still runs a good program afterwards.
 */
using System;
using System.Threading;

using ShaderCommonLibrary;
using Xunit;

namespace Tests
{
    public class GlHelperTests
    {
        /// <summary>
        /// A caller's handler: every GL call runs on its worker.
        /// </summary>
        private class AddHandler : ProcessingHandlerBase
        {
            /// <summary>
            /// Holds no version or local size, only the body. Each invocation adds u_add to the one
            /// element at its global x index.
            /// </summary>
            private const string Source =
                "layout(std430, binding = 0) buffer Data { float data[]; };\n" +
                "uniform float u_add;\n" +
                "void main() { data[gl_GlobalInvocationID.x] += u_add; }\n";

            public float[] Run(float[] input, float add, string source = Source)
            {
                StorageBufferObject buffer = null;
                ComputeShaderProgram program = null;
                _worker.Execute(() =>
                {
                    // The group size is input.Length, so the single DispatchCompute(1, 1, 1) below
                    // starts exactly one invocation per element.
                    program = ComputeShaderProgram.Create(source, input.Length);
                    buffer = StorageBufferObject.CreateEmptyFloat(input.Length);
                    buffer.Update(input);
                    program.Enable();
                    program.SetUniform("u_add", add);
                    buffer.EnableBinding(0);
                    OpenTK.Graphics.OpenGL.GL.DispatchCompute(1, 1, 1);
                    OpenTK.Graphics.OpenGL.GL.MemoryBarrier(OpenTK.Graphics.OpenGL.MemoryBarrierFlags.ShaderStorageBarrierBit);
                    program.Disable();
                });
                // The read happens after the first worker call returns, so the dispatch and its
                // barrier have already been issued.
                float[] result = ReadFloatData(buffer);
                // The program and buffer are released on the worker, like every other GL call
                // here.
                _worker.Execute(() =>
                {
                    program.Dispose();
                    buffer.Dispose();
                });
                return result;
            }

            public override void Dispose()
            {
                _worker.Dispose();
            }
        }

        [Fact]
        public void WorkerRunsEveryDelegateWhenCallersQueueBehindABusyOne()
        {
            var worker = new SingleThreadWorker(ThreadPriority.Normal);
            try
            {
                // count is incremented without a lock. The assertion of 3 relies on the worker
                // running the delegates one at a time.
                int count = 0;
                var started = new ManualResetEvent(false);
                var callers = new[]
                {
                    new Thread(() => worker.Execute(() => { started.Set(); Thread.Sleep(200); count++; })),
                    new Thread(() => worker.Execute(() => count++)),
                    new Thread(() => worker.Execute(() => count++)),
                };
                callers[0].Start();
                // Waiting here ensures that the first delegate is already running and busy for 200
                // ms before the other two callers queue behind it.
                started.WaitOne();
                callers[1].Start();
                callers[2].Start();
                foreach (Thread caller in callers)
                {
                    // The 5 s timeout turns a hung caller into a failure instead of blocking the
                    // test run.
                    Assert.True(caller.Join(5000), "a caller waited forever");
                }
                Assert.Equal(3, count);
            }
            finally
            {
                worker.Dispose();
            }
        }

        [Fact]
        public void ComputeProgramRunsOnBufferAndReadsBack()
        {
            var handler = new AddHandler();
            try
            {
                // Each of 1, 2, 3, 4 gets 10 added, giving 11, 12, 13, 14.
                Assert.Equal(new float[] { 11, 12, 13, 14 }, handler.Run(new float[] { 1, 2, 3, 4 }, 10));
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void ShaderErrorReachesTheCallerWithItsLogAndTheWorkerGoesOn()
        {
            var handler = new AddHandler();
            try
            {
                // A compile error surfaces as an Exception with a fixed message. The inner
                // exception's message carries the compiler log, which names the undeclared
                // identifier.
                Exception e = Assert.Throws<Exception>(() => handler.Run(new float[] { 1 }, 1, "void main() { undeclared_name = 1.0; }\n"));
                Assert.Equal("Shader caused some exception", e.Message);
                Assert.Contains("undeclared_name", e.InnerException.Message);

                // The same handler then runs the good shader (1 + 1 = 2), which shows the worker
                // survived the failed delegate.
                Assert.Equal(new float[] { 2 }, handler.Run(new float[] { 1 }, 1));
            }
            finally
            {
                handler.Dispose();
            }
        }
    }
}
