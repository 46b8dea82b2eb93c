/*
 * Dispatch description: Dim and optional limits go in, with zero meaning the device maximum;
 * StageBase.CalculateWorkGroup fills Size and Count.
 */
namespace ShaderCommonLibrary
{
    public class ProcessingWorkGroup1D
    {
        public int MaxInvocations;
        public int MaxSize;
        public int Dim;
        public int Count;
        public int Size;

        public ProcessingWorkGroup1D() { }

        public ProcessingWorkGroup1D(int dim)
        {
            this.Dim = dim;
        }
    }
}
