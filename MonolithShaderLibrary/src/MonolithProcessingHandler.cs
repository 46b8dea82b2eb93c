/*
 * Drives a six-stage OpenGL compute pipeline that turns a grid of recorded signals into a
 * reconstructed voxel volume. Init allocates the GPU buffers and builds every stage from the sizes
 * the IMonolithContainer reports at that moment. LoadSignalData and LoadMapData fill the input and
 * map buffers. Do or Do_Time then runs normalization, Gauss filtering, regular rejection, scaling,
 * an envelope stage and SAFT in that order, and ReadData returns the output volume. The first four
 * stages rewrite the input buffer in place, the envelope stage writes the complex buffer, and SAFT
 * reads it to fill the output buffer, with all GPU work handed to the base class's _worker.
 */
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;

using ShaderCommonLibrary;

namespace MonolithShaderLibrary
{
    public class MonolithProcessingHandler : ProcessingHandlerBase
    {
        /// <summary>
        /// Read on each use, so buffer sizes follow the current config, but stages copy their sizes
        /// when constructed, so Init must run again after any dimension or RecStep change.
        /// </summary>
        protected IMonolithContainer _config;
        /// <summary>
        /// Gate for ReadData: set true only at the end of Do or Do_Time, and reset by Init,
        /// Configure, both loaders and Dispose.
        /// </summary>
        protected bool _isReconstructed;

        protected Stages.NormalizationStage _normStage;
        protected Stages.GaussFilterStage _filterStage;
        protected Stages.RegularRejectionStage _regularStage;
        protected Stages.ScaleStage _scaleStage;
        protected Stages.GaussEnvelopeStage _gEnvelopeStage;
        protected Stages.HilbertEnvelopeStage _hEnvelopeStage;
        protected Stages.SaftStage _saftStage;

        protected StorageBufferObject _inputBuffer;
        protected StorageBufferObject _mapBuffer;
        protected StorageBufferObject _outputBuffer;
        protected StorageBufferObject _complexBuffer;

        /// <summary>
        /// Normalization result divided by DataCount and handed to the scale stage; Configure
        /// zeroes it before each run.
        /// </summary>
        protected float _stdSum;

        protected int _InputDataSize
        {
            get
            {
                // Products of int dimensions wrap instead of throwing an OverflowException, even
                // if the project is built with overflow checking.
                unchecked
                {
                    return _config.SignalCountX * _config.SignalCountY * _config.SignalLength;
                }
            }
        }
        protected int _OutputDataSize
        {
            get
            {
                unchecked
                {
                    return _config.Nx * _config.Ny * _config.Nz;
                }
            }
        }

        public MonolithProcessingHandler(IMonolithContainer config)
        {
            _config = config;
            _isReconstructed = false;
            TimeLog.Add("NORM", 0);
            TimeLog.Add("FILTER", 0);
            TimeLog.Add("REGULAR", 0);
            TimeLog.Add("SCALE", 0);
            TimeLog.Add("ENVELOPE", 0);
            TimeLog.Add("SAFT", 0);
        }

        public void Init()
        {
            _worker.Execute(() => 
            {
                if (_inputBuffer != null) _inputBuffer.Dispose();
                // One float per sample of every signal; any old buffer is disposed first, so
                // repeated Init calls replace buffers rather than pile them up.
                _inputBuffer = StorageBufferObject.CreateEmptyFloat(_InputDataSize);

                if (_mapBuffer != null) _mapBuffer.Dispose();
                // One int per signal position, SignalCountX * SignalCountY.
                _mapBuffer = StorageBufferObject.CreateEmptyInt(_config.SignalCountX * _config.SignalCountY);
                if (_complexBuffer != null) _complexBuffer.Dispose();
                // Two floats per input sample, filled by whichever envelope stage runs and read by
                // SAFT.
                _complexBuffer = StorageBufferObject.CreateEmptyFloat(_InputDataSize * 2);

                if (_outputBuffer != null) _outputBuffer.Dispose();
                // One float per voxel, Nx * Ny * Nz.
                _outputBuffer = StorageBufferObject.CreateEmptyFloat(_OutputDataSize);
                
                // Stages compile their shaders with sizes baked in, so all of them are rebuilt
                // from the current config on every Init.
                DisposeStages();
                _normStage = new Stages.NormalizationStage(_config);
                _normStage.Init();
                _filterStage = new Stages.GaussFilterStage(_config);
                _filterStage.Init();
                _regularStage = new Stages.RegularRejectionStage(_config);
                _regularStage.Init();
                _scaleStage = new Stages.ScaleStage(_config);
                _scaleStage.Init();
                _gEnvelopeStage = new Stages.GaussEnvelopeStage(_config);
                _gEnvelopeStage.Init();
                _hEnvelopeStage = new Stages.HilbertEnvelopeStage(_config);
                _hEnvelopeStage.Init();
                // The container serves as both the input and the output parameter source.
                _saftStage = new Stages.SaftStage(_config, _config);
                _saftStage.Init();
            });
            _isReconstructed = false;
        }
        /// <summary>
        /// Prepares a run: clears the reconstructed flag and the time log, and zeroes _stdSum so no
        /// earlier run leaks into the scale stage.
        /// </summary>
        protected void Configure()
        {
            _isReconstructed = false;
            ClearTimeLog();
            _stdSum = 0;
        }
        public void LoadSignalData(float[] data)
        {
            _worker.Execute(() => 
            {
                // A null array clears the buffer instead of uploading. Init must have run first,
                // because the buffer is created there.
                if (data == null) _inputBuffer.Clear();
                else _inputBuffer.Update<float>(data);
            });
            ClearTimeLog();
            _isReconstructed = false;
        }
        public void LoadMapData(int[] data)
        {
            _worker.Execute(() => 
            {
                if (data == null) _mapBuffer.Clear();
                else _mapBuffer.Update<int>(data);
            });
            ClearTimeLog();
            _isReconstructed = false;
        }

        protected void DoNormStage()
        {
            float stdSum;
            _normStage.Process(_inputBuffer, _mapBuffer, out stdSum);
            // Example: a summed value of 500 over a DataCount of 100 gives 5 for the scale stage.
            _stdSum = stdSum / _config.DataCount;
        }
        protected void DoGaussFilterStage()
        {
            _filterStage.Process(_inputBuffer, _mapBuffer, _config);
        }
        protected void DoRegularStage()
        {
            _regularStage.Process(_inputBuffer, _mapBuffer);
        }
        protected void DoScaleStage()
        {
            _scaleStage.Process(_inputBuffer, _stdSum);
        }
        protected void DoEnvelopeStage()
        {
            // DoHilbert picks the Hilbert stage, which uses only the input and complex buffers;
            // otherwise the Gaussian stage also reads the map and recomputes its kernel from the
            // config.
            if (_config.DoHilbert)
            {
                _hEnvelopeStage.Process(_inputBuffer, _complexBuffer);
            }
            else
            {
                _gEnvelopeStage.Process(_inputBuffer, _mapBuffer, _complexBuffer, _config);
            }
        }
        protected void DoSaftStage()
        {
            _saftStage.Process(_complexBuffer, _mapBuffer, _outputBuffer, _config);
        }

        /// <summary>
        /// Perform calculation
        /// </summary>
        public void Do()
        {
            Configure();
            _worker.Execute(() => 
            {
                // Order matters: each stage reads what the previous one left in the input buffer,
                // and SAFT needs the envelope already in _complexBuffer.
                DoNormStage();
                DoGaussFilterStage();
                DoRegularStage();
                DoScaleStage();
                DoEnvelopeStage();
                DoSaftStage();
            });
            _isReconstructed = true;
        }
        /// <summary>
        /// Perform calculation and measure execution time with Watcher
        /// </summary>
        public void Do_Time()
        {
            Configure();
            _worker.Execute(() => 
            {
                // This GL.Finish drains earlier queued commands so they are not billed to the
                // first stage, and the Finish after each stage makes its time cover GPU execution
                // rather than just command submission.
                GL.Finish();
                Watcher.Restart();
                DoNormStage();
                GL.Finish();
                Watcher.Stop();
                TimeLog["NORM"] = Watcher.ElapsedMilliseconds;

                Watcher.Restart();
                DoGaussFilterStage();
                GL.Finish();
                Watcher.Stop();
                TimeLog["FILTER"] = Watcher.ElapsedMilliseconds;

                Watcher.Restart();
                DoRegularStage();
                GL.Finish();
                Watcher.Stop();
                TimeLog["REGULAR"] = Watcher.ElapsedMilliseconds;

                Watcher.Restart();
                DoScaleStage();
                GL.Finish();
                Watcher.Stop();
                TimeLog["SCALE"] = Watcher.ElapsedMilliseconds;

                Watcher.Restart();
                DoEnvelopeStage();
                GL.Finish();
                Watcher.Stop();
                TimeLog["ENVELOPE"] = Watcher.ElapsedMilliseconds;

                Watcher.Restart();
                DoSaftStage();
                GL.Finish();
                Watcher.Stop();
                TimeLog["SAFT"] = Watcher.ElapsedMilliseconds;
            });
            _isReconstructed = true;
        }

        /// <summary>
        /// Read output data buffer
        /// </summary>
        /// <returns>Reconstructed reflection intensities</returns>
        public float[] ReadData()
        {
            // Returns null rather than stale or empty data until Do or Do_Time has set the flag.
            if (!_isReconstructed) return null;
            return ReadFloatData(_outputBuffer, -1);
        }

        protected void DisposeStages()
        {
            if (_normStage != null) _normStage.Dispose();
            if (_filterStage != null) _filterStage.Dispose();
            if (_regularStage != null) _regularStage.Dispose();
            if (_scaleStage != null) _scaleStage.Dispose();
            if (_gEnvelopeStage != null) _gEnvelopeStage.Dispose();
            if (_hEnvelopeStage != null) _hEnvelopeStage.Dispose();
            if (_saftStage != null) _saftStage.Dispose();
        }

        /// <summary>
        /// Disposing all resources
        /// </summary>
        public override void Dispose()
        {
            _isReconstructed = false;
            ClearTimeLog();
            _worker.Execute(() => 
            {
                DisposeStages();
                if (_inputBuffer != null) _inputBuffer.Dispose();
                if (_mapBuffer != null) _mapBuffer.Dispose();
                if (_complexBuffer != null) _complexBuffer.Dispose();
                if (_outputBuffer != null) _outputBuffer.Dispose();
                _window.Dispose();
            });
            // The worker is disposed last, because the cleanup above runs through it.
            _worker.Dispose();
        }
    }
}
