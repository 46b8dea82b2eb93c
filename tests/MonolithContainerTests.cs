using MonolithShaderLibrary;
using Xunit;

namespace Tests
{
    public class MonolithContainerTests
    {
        [Fact]
        public void VolumeIsDerivedFromScanExtentAndDepth()
        {
            // The worked example of MonolithContainer's comments: 100 signals every 1 mm give
            // 20 voxels of 5 mm; 5.9e6/2/50e6 mm a sample times 999 samples give 11 voxels deep.
            var config = new MonolithConfig
            {
                AscanCountX = 100,
                AscanCountY = 50,
                AscanStepX = 1,
                AscanStepY = 2,
                SampleCount = 1000,
                Velocity = 5.9e6f,
                ADCFrequency = 50e6f,
            };
            var container = new MonolithContainer(config);

            Assert.Equal(20, container.Nx);
            Assert.Equal(20, container.Ny);
            Assert.Equal(11, container.Nz);
        }
    }
}
