/*
 * Base for handlers that do all their GL work on one dedicated worker thread. The constructor runs
 * on that worker to create a hidden 640x480 GameWindow and make its context current there. Every
 * later GL call, including the buffer reads here, must therefore go through _worker.Execute.
 * TimeLog holds named timings that ClearTimeLog zeroes without dropping keys.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using OpenTK;
using OpenTK.Graphics;



namespace ShaderCommonLibrary
{
    public abstract class ProcessingHandlerBase
    {
        protected SingleThreadWorker _worker = new SingleThreadWorker(ThreadPriority.Normal);
        protected Stopwatch Watcher = new Stopwatch();
        /// <summary>
        /// Holds the worker's context; a handler disposes it on the worker when it is disposed.
        /// </summary>
        protected GameWindow _window;

        public Dictionary<string, long> TimeLog { get; } = new Dictionary<string, long>();

        protected ProcessingHandlerBase()
        {
            this._worker.Execute(() =>
            {
                var mode = new GraphicsMode(new ColorFormat(8, 8, 8, 8), 24, 0, 0, ColorFormat.Empty, 1);
                var window = new GameWindow(640, 480, mode, "", GameWindowFlags.Default, DisplayDevice.Default, 3, 0, GraphicsContextFlags.Default);
                window.Visible = false;
                window.MakeCurrent();
                this._window = window;
                GraphicsContext.Assert();
            });
        }

        protected void ClearTimeLog()
        {
            // Keys are copied to a list, so values are set while iterating the copy rather than
            // the live key collection.
            foreach (string key in this.TimeLog.Keys.ToList())
            {
                this.TimeLog[key] = 0;
            }
        }

        protected float[] ReadFloatData(StorageBufferObject buffer, int length = -1)
        {
            // Filled inside the delegate; Execute blocks until the worker has run it, so the value
            // is set when returned. A negative length reads the whole buffer.
            float[] data = null;
            this._worker.Execute(() =>
            {
                data = (length >= 0) ? buffer.ReadFloats(0, length) : buffer.ReadFloats();
            });

            return data;
        }

        protected void ReadFloatData(float[] data, StorageBufferObject buffer, int length = -1)
        {
            this._worker.Execute(() =>
            {
                if (length >= 0)
                {
                    buffer.ReadFloats(data, 0, length);
                }
                else
                {
                    buffer.ReadFloats(data);
                }
            });
        }

        public abstract void Dispose();
    }
}
