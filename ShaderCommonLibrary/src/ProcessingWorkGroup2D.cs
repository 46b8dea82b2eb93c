/*
 * Two-axis dispatch description: DimX, DimY and optional limits are inputs, with zero taking the
 * device maximum; StageBase.CalculateWorkGroup writes the Size and Count fields.
 */
namespace ShaderCommonLibrary
{
    public class ProcessingWorkGroup2D
    {
        public int MaxInvocations;
        public int MaxSizeX;
        public int MaxSizeY;
        public int DimX;
        public int DimY;
        public int CountX;
        public int CountY;
        public int SizeX;
        public int SizeY;

        public ProcessingWorkGroup2D() { }

        public ProcessingWorkGroup2D(int dimX, int dimY)
        {
            this.DimX = dimX;
            this.DimY = dimY;
        }
    }
}
