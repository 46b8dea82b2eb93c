/*
 * Adapts a MonolithConfig to the parameter interfaces the stages consume, reading the config on
 * every property access so any change shows up in the next read. IInputDataParameters describe the
 * signal grid, IOutputDataParameters the voxel grid, and IMonolithContainer bundles both with the
 * Gauss and SAFT settings and the envelope choice.
 */
using MonolithShaderLibrary.Stages;

namespace MonolithShaderLibrary
{
    public interface IInputDataParameters
    {
        int SignalCountX { get; }
        int SignalCountY { get; }
        int SignalLength { get; }
        int DataCount { get; }
    }
    public interface IOutputDataParameters
    {
        int Nx { get; }
        int Ny { get; }
        int Nz { get; }
    }
    public interface IMonolithContainer : IInputDataParameters, IOutputDataParameters, Stages.IGaussScalarStageParameters, Stages.ISaftStageParameters
    {
        bool DoHilbert { get;  }
    }


    public class MonolithContainer : 
        IMonolithContainer, IInputDataParameters, IOutputDataParameters, IGaussScalarStageParameters, ISaftStageParameters
    {
        protected MonolithConfig _config;

        /// <summary>
        /// Reconstruction voxel edge in mm: MonolithConfig.RecStep, which Nx, Ny, Nz and SAFT use.
        /// </summary>
        public float RecStep
        {
            get { return _config.RecStep; }
            // Writes through to the shared config, so Nx, Ny, Nz and the SAFT step all change
            // together; the stages pick up the new grid only after a new Init.
            set { _config.RecStep = value; }
        }

        public MonolithContainer(MonolithConfig config)
        {
            _config = config;
        }

        public bool DoHilbert
        {
            get { return _config.DoHilbert; }
        }
        public int SignalCountX
        {
            get { return _config.AscanCountX; }
        }
        public int SignalCountY
        {
            get { return _config.AscanCountY; }
        }
        public int SignalLength
        {
            get { return _config.SampleCount; }
        }
        public int DataCount
        {
            get { return _config.DataCount; }
        }
        public int Nx
        {
            // Scanned extent over voxel edge, truncated toward zero: 100 signals at 1 mm with
            // RecStep 5 gives 20.
            get { return (int)(_config.AscanStepX * _config.AscanCountX / RecStep); }
        }
        public int Ny
        {
            get { return (int)(_config.AscanStepY * _config.AscanCountY / RecStep); }
        }
        public int Nz
        { 
            // Time span of SampleCount - 1 sample intervals times half the velocity, in voxels:
            // 6,000,000 mm/s / 2 / 100,000,000 Hz = 0.03 mm per sample, times 1000 intervals = 30
            // mm, over RecStep 5 = 6.
            get { return (int)(_config.Velocity / 2 / _config.ADCFrequency * (_config.SampleCount - 1) / RecStep); }
        }
        public float GaussADCFreqency 
        {
            get { return _config.ADCFrequency; }
        }
        public float GuassSignalFrequency 
        { 
            get { return _config.SignalFrequency; }
        }
        public bool GaussFilterBandwidth100pc 
        { 
            get { return _config.FilterBandwidth100pc; } 
        }
        public float SaftReconstructionStep_mm 
        {
            get { return RecStep; }
        }
        public float SaftSignalStepX_mm 
        {
            get { return _config.AscanStepX; }
        }
        public float SaftSignalStepY_mm 
        {
            get { return _config.AscanStepY; }
        }
        public float SaftSpeed 
        {
            get { return _config.Velocity; }
        }
        public float SaftFrequency
        {
            get { return _config.ADCFrequency; }
        }

    }
}
