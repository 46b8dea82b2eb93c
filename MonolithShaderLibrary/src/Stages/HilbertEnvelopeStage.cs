/*
 * Runs the shared Hilbert envelope stage over all SignalCountX * SignalCountY signals, each
 * SignalLength samples long.
 */
using FundamentalFunctionShaderLabrary.HilbertEnvelope;

namespace MonolithShaderLibrary.Stages
{
    public class HilbertEnvelopeStage :
        HilbertStage
    {
        public HilbertEnvelopeStage(IInputDataParameters parameters) : 
            base(parameters.SignalCountX * parameters.SignalCountY, parameters.SignalLength)
        { }
    }
}
