namespace MonolithShaderLibrary
{
    /// <summary>
    /// Plain settings bag read live by MonolithContainer. Changes take effect on the next Init or
    /// run.
    /// </summary>
    public class MonolithConfig
    {
        public int AscanCountX;
        public int AscanCountY;
        public int SampleCount;

        /// <summary>
        /// [mm]
        /// </summary>
        public float AscanStepX;
        /// <summary>
        /// [mm]
        /// </summary>
        public float AscanStepY;

        /// <summary>
        /// Divisor for the normalization sum, so it must not be zero.
        /// </summary>
        public int DataCount;

        /// <summary>
        /// Sound velocity [mm/s]
        /// </summary>
        public float Velocity;
        /// <summary>
        /// [Hz]
        /// </summary>
        public float ADCFrequency;
        /// <summary>
        /// [Hz]
        /// </summary>
        public float SignalFrequency;
        /// <summary>
        /// When true, the Gauss filters use twice the bandwidth factor (k=1 instead of 0.5).
        /// </summary>
        public bool FilterBandwidth100pc;

        /// <summary>
        /// 5 [mm] by default
        /// </summary>
        public float RecStep = 5;

        public bool DoHilbert;

        public MonolithConfig()
        {

        }
    }
}
