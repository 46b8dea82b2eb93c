/*
 * Checks how MonolithContainer derives its voxel counts from the scan extent, the sample depth and
 * the voxel edge RecStep. It also checks that changing RecStep through the container after
 * construction updates the config, the counts and the other name for the same value.
 */
using MonolithShaderLibrary;
using Xunit;

namespace Tests
{
    public class MonolithContainerTests
    {
        /// <summary>
        /// The worked example of MonolithContainer's comments: 100 signals every 1 mm give 20
        /// voxels of 5 mm; 5.9e6/2/50e6 mm a sample times 999 samples give 11 voxels deep.
        /// </summary>
        private static MonolithConfig WorkedExample()
        {
            return new MonolithConfig
            {
                AscanCountX = 100,
                AscanCountY = 50,
                AscanStepX = 1,
                AscanStepY = 2,
                SampleCount = 1000,
                Velocity = 5.9e6f,
                ADCFrequency = 50e6f,
            };
        }

        [Fact]
        public void VolumeIsDerivedFromScanExtentAndDepth()
        {
            var container = new MonolithContainer(WorkedExample());

            // 100 signals × 1 mm = 100 mm on x, and 50 × 2 mm = 100 mm on y. Each divided by 5
            // gives 20.
            Assert.Equal(20, container.Nx);
            Assert.Equal(20, container.Ny);
            // 58.94 mm of depth / 5 ≈ 11.79, asserted as 11, so the depth count is rounded down.
            Assert.Equal(11, container.Nz);
        }

        [Fact]
        public void RecStepOfEitherNameSetsTheVoxelEdge()
        {
            MonolithConfig config = WorkedExample();
            config.RecStep = 2.5f;
            var container = new MonolithContainer(config);

            // At 2.5 mm per voxel: 100 / 2.5 = 40 on x and y, and 58.94 / 2.5 ≈ 23.58 gives 23 on
            // z.
            Assert.Equal(40, container.Nx);
            Assert.Equal(40, container.Ny);
            Assert.Equal(23, container.Nz);

            // After construction, setting the container's RecStep changes the config object passed
            // in and recomputes the counts: 100 / 10 = 10, and 58.94 / 10 ≈ 5.89 gives 5.
            container.RecStep = 10;
            Assert.Equal(10, config.RecStep);
            Assert.Equal(10, container.Nx);
            Assert.Equal(5, container.Nz);
            Assert.Equal(10, container.SaftReconstructionStep_mm);
        }
    }
}
