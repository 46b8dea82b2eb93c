/*
 * Builds a synthetic 8 by 8 scan in memory. Each signal gets a tone burst that is delayed by the
 * round trip to the reflector. The scan and a map marking every signal as recorded are loaded into
 * a MonolithProcessingHandler, which runs the timed pipeline. The program prints each stage's
 * time, then turns the flat index of the largest voxel into grid coordinates and millimetres, so
 * that they can be compared with the reflector position. The handler is disposed even if a stage
 * throws.
 */
using System;
using System.Linq;

using MonolithShaderLibrary;

namespace Example
{
    /// <summary>
    /// Reconstructs a synthetic scan of one point reflector and prints where the brightest voxel
    /// lies. The argument hilbert chooses the Hilbert envelope.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // 8 by 8 signals every 5 mm, 1024 samples at 50 MHz in steel: about 60 mm deep.
            var config = new MonolithConfig
            {
                AscanCountX = 8,
                AscanCountY = 8,
                AscanStepX = 5,
                AscanStepY = 5,
                SampleCount = 1024,
                DataCount = 64,
                Velocity = 5.9e6f,
                ADCFrequency = 50e6f,
                SignalFrequency = 5e6f,
                RecStep = 5,
                DoHilbert = args.Contains("hilbert"),
            };
            var container = new MonolithContainer(config);
            // Reflector position in mm, on the same axes as the probe grid, whose first signal
            // sits at x 0, y 0.
            float reflectorX = 15, reflectorY = 20, reflectorZ = 30;

            // Each signal: a tone burst at SignalFrequency whose peak arrives at round(2r/v*fs) + 12.
            var signals = new float[config.AscanCountX * config.AscanCountY * config.SampleCount];
            var map = new int[config.AscanCountX * config.AscanCountY];
            for (int s = 0; s < map.Length; s++)
            {
                // Signal s sits at column s % 8 and row s / 8. For example, s 13 is at x 5·5 = 25
                // mm and y 1·5 = 5 mm.
                float dx = reflectorX - s % config.AscanCountX * config.AscanStepX;
                float dy = reflectorY - s / config.AscanCountX * config.AscanStepY;
                double r = Math.Sqrt(dx * dx + dy * dy + reflectorZ * reflectorZ);
                // Round-trip delay in samples. For s 0: r = √(15² + 20² + 30²) ≈ 39.05 mm, 2·39.05
                // / 5.9e6 · 50e6 ≈ 661.9, which rounds to 662, and adding 12 gives 674, inside the
                // 1024 samples.
                int arrival = (int)Math.Round(2 * r / config.Velocity * config.ADCFrequency) + 12;
                for (int t = 0; t < config.SampleCount; t++)
                {
                    double d = t - arrival;
                    // A Gaussian window exp(−d²/50) falls to 1/e about 7 samples from the peak. It
                    // carries a cosine at 5 MHz / 50 MHz = 0.1 cycles a sample, which is 10
                    // samples a cycle.
                    signals[s * config.SampleCount + t] = (float)(Math.Exp(-d * d / 50) * Math.Cos(2 * Math.PI * config.SignalFrequency / config.ADCFrequency * d));
                }
                // 1 marks the signal as recorded. All 64 are marked, matching DataCount 64.
                map[s] = 1;
            }

            var handler = new MonolithProcessingHandler(container);
            try
            {
                handler.Init();
                handler.LoadSignalData(signals);
                handler.LoadMapData(map);
                handler.Do_Time();
                foreach (var entry in handler.TimeLog)
                {
                    Console.WriteLine("{0,-8} {1} ms", entry.Key, entry.Value);
                }

                float[] volume = handler.ReadData();
                // IndexOf returns the first position of the maximum, so ties resolve to the lowest
                // flat index.
                int brightest = Array.IndexOf(volume, volume.Max());
                // The volume is laid out with x fastest, then y, then z, so index = ix + Nx·(iy +
                // Ny·iz).
                int ix = brightest % container.Nx;
                int iy = brightest / container.Nx % container.Ny;
                int iz = brightest / (container.Nx * container.Ny);
                Console.WriteLine("Envelope: {0}", config.DoHilbert ? "Hilbert" : "Gauss");
                // A voxel index times RecStep gives mm. For example, voxel (3, 4, 6) at 5 mm lies
                // at x 15, y 20, z 30, the reflector's position.
                Console.WriteLine("Brightest voxel ({0}, {1}, {2}) at x {3} y {4} z {5} mm", ix, iy, iz, ix * config.RecStep, iy * config.RecStep, iz * config.RecStep);
                Console.WriteLine("Reflector at x {0} y {1} z {2} mm", reflectorX, reflectorY, reflectorZ);
            }
            finally
            {
                // Dispose runs in finally, so the handler is released even when Init or a stage
                // throws.
                handler.Dispose();
            }
        }
    }
}
