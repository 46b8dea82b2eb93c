/*
 * Runs delegates one at a time on a single dedicated thread and blocks each caller until its
 * delegate has finished. Execute hands the delegate over in _method, signals _hasWork and waits on
 * _hasResult. The thread runs the delegate under _locker and signals back, and any exception is
 * wrapped and rethrown on the caller's thread. Dispose sets _disposed and wakes the thread so its
 * loop ends.
 */
using System;
using System.Threading;



namespace ShaderCommonLibrary
{
    public class SingleThreadWorker
    {
        private Thread _thread;
        private AutoResetEvent _hasWork = new AutoResetEvent(false);
        private AutoResetEvent _hasResult = new AutoResetEvent(false);
        private object _locker = new object();
        private object _callLocker = new object();
        private bool _disposed;
        private ThreadStart _method;
        private Exception _exception;



        public SingleThreadWorker(ThreadPriority priority)
        {
            // A foreground thread, so it keeps the process alive until Dispose ends the loop.
            this._thread = new Thread(new ThreadStart(this.TargetMethod));
            this._thread.Priority = priority;
            this._thread.Start();
        }



        private void TargetMethod()
        {
            while (!this._disposed)
            {
                this._hasWork.WaitOne();
                lock (this._locker)
                {
                    try
                    {
                        this._method?.Invoke();
                    }
                    catch (Exception e)
                    {
                        // Handed to the caller of Execute; the worker goes on serving calls.
                        this._exception = new Exception("Shader caused some exception", e);
                    }
                }
                this._hasResult.Set();
            }
        }



        /// <summary>
        /// Must not be called from inside a delegate it is running: the worker thread would then
        /// wait on _hasResult, which only it can set.
        /// </summary>
        public void Execute(ThreadStart method)
        {
            if (method == null)
            {
                throw new Exception("single worker method is null");
            }

            // Held for the whole call, so a second caller waits until the first has its result.
            lock (this._callLocker)
            {
                lock (this._locker)
                {
                    this._method = method;
                }

                this._hasWork.Set();

                this._hasResult.WaitOne();

                Exception exception;
                lock (this._locker)
                {
                    this._method = null;
                    exception = this._exception;
                    this._exception = null;
                }

                if (exception != null)
                {
                    throw exception;
                }
            }
        }



        public void Dispose()
        {
            lock (this._locker)
            {
                this._method = null;
                this._disposed = true;
            }
            this._hasWork.Set();
        }
    }
}
