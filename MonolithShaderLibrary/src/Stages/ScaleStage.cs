/*
 * Runs the shared two-dimensional scale stage over all signals, each SignalLength samples long.
 */
namespace MonolithShaderLibrary.Stages
{
    public class ScaleStage : 
        FundamentalFunctionShaderLabrary.Scale.Scale2dStage
    {
        public ScaleStage(IInputDataParameters parameters) :
            base(parameters.SignalCountX * parameters.SignalCountY, parameters.SignalLength)
        { }
    }
}
