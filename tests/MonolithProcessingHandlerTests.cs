/*
 * Tests MonolithProcessingHandler as a whole and one stage at a time. A synthetic point reflector
 * scan checks the full pipeline, and hand-built tones check normalization, scaling, Gaussian
 * filtering, background rejection and the envelope. StageHandler opens the handler's protected
 * buffers and stage methods, each stage running through _worker.Execute. WithHandler initialises,
 * loads the signals and map, runs the test body, and disposes in finally. The stages change the
 * input buffer in place, so each stage test reads the signals right after the stage it checks.
 */
using System;

using MonolithShaderLibrary;
using Xunit;

namespace Tests
{
    public class MonolithProcessingHandlerTests
    {
        /// <summary>
        /// Speeds are in mm/s and frequencies in Hz, so 2r/v·fs converts a round trip in mm into
        /// samples.
        /// </summary>
        private const float Velocity = 5.9e6f;
        private const float AdcFrequency = 50e6f;
        private const float SignalFrequency = 5e6f;
        private const int Length = 256;

        /// <summary>
        /// By default every signal counts as recorded. Tests that mark some as unrecorded in the
        /// map lower DataCount to match.
        /// </summary>
        private static MonolithConfig Config(int countX, int countY, int sampleCount)
        {
            return new MonolithConfig
            {
                AscanCountX = countX,
                AscanCountY = countY,
                AscanStepX = 5,
                AscanStepY = 5,
                SampleCount = sampleCount,
                DataCount = countX * countY,
                Velocity = Velocity,
                ADCFrequency = AdcFrequency,
                SignalFrequency = SignalFrequency,
            };
        }

        private static float Tone(int t, float frequency, float amplitude)
        {
            // At 5 MHz and 50 MHz sampling this is 10 samples a cycle. Over whole cycles a sine of
            // amplitude a has standard deviation a/√2.
            return amplitude * (float)Math.Sin(2 * Math.PI * frequency / AdcFrequency * t);
        }

        /// <summary>
        /// One point reflector at (x, y, z) [mm]: each signal holds a short tone burst whose peak
        /// arrives at round(2r/v*fs) + 12 samples.
        /// </summary>
        private static float[] PointReflectorScan(MonolithConfig config, float x, float y, float z)
        {
            var data = new float[config.AscanCountX * config.AscanCountY * config.SampleCount];
            for (int sy = 0; sy < config.AscanCountY; sy++)
            {
                for (int sx = 0; sx < config.AscanCountX; sx++)
                {
                    // The first signal sits at x 0, y 0, and each next signal is one step further
                    // in mm.
                    float dx = x - sx * config.AscanStepX, dy = y - sy * config.AscanStepY;
                    double r = Math.Sqrt(dx * dx + dy * dy + z * z);
                    int arrival = (int)Math.Round(2 * r / Velocity * AdcFrequency) + 12;
                    // Signals are stored one after another, SampleCount samples each, with x
                    // fastest: index sx + countX·sy.
                    int offset = (sx + config.AscanCountX * sy) * config.SampleCount;
                    for (int t = 0; t < config.SampleCount; t++)
                    {
                        double d = t - arrival;
                        // A Gaussian window of about 7 samples to 1/e, around a 5 MHz cosine
                        // peaking at the arrival sample.
                        data[offset + t] = (float)(Math.Exp(-d * d / 50) * Math.Cos(2 * Math.PI * SignalFrequency / AdcFrequency * d));
                    }
                }
            }
            return data;
        }

        private static int[] AllRecorded(MonolithConfig config)
        {
            var map = new int[config.AscanCountX * config.AscanCountY];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = 1;
            }
            return map;
        }

        private static int ArgMax(float[] data)
        {
            int best = 0;
            for (int i = 1; i < data.Length; i++)
            {
                // The strict comparison keeps the earliest index when values tie.
                if (data[i] > data[best])
                {
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Population standard deviation, dividing by length rather than length − 1. It uses two
        /// passes: first the mean, then the squared spread around it.
        /// </summary>
        private static float Deviation(float[] data, int start, int length)
        {
            double mean = 0, variance = 0;
            for (int t = start; t < start + length; t++)
            {
                mean += data[t];
            }
            mean /= length;
            for (int t = start; t < start + length; t++)
            {
                variance += (data[t] - mean) * (data[t] - mean);
            }
            return (float)Math.Sqrt(variance / length);
        }

        /// <summary>
        /// The handler as a caller runs it, that can also run single stages on its own buffers.
        /// </summary>
        private class StageHandler : MonolithProcessingHandler
        {
            public StageHandler(IMonolithContainer config) : base(config) { }

            /// <summary>
            /// Exposes the protected _stdSum, which the normalize stage sets and the scale stage
            /// uses.
            /// </summary>
            public float StdSum { get { return _stdSum; } }
            public float[] Signals { get { return ReadFloatData(_inputBuffer); } }
            /// <summary>
            /// Reads _complexBuffer as floats, as interleaved re/im pairs: sample t is at 2t and 2t
            /// + 1.
            /// </summary>
            public float[] Complex { get { return ReadFloatData(_complexBuffer); } }

            /// <summary>
            /// Each stage runs as one call on the handler's worker, like the handler's own steps.
            /// This lets a test run a single stage without the rest of the pipeline.
            /// </summary>
            public void Normalize() { _worker.Execute(DoNormStage); }
            public void Filter() { _worker.Execute(DoGaussFilterStage); }
            public void Reject() { _worker.Execute(DoRegularStage); }
            public void Scale() { _worker.Execute(DoScaleStage); }
            public void Envelope() { _worker.Execute(DoEnvelopeStage); }
        }

        private static void WithHandler(MonolithConfig config, float[] signals, int[] map, Action<StageHandler> test)
        {
            var handler = new StageHandler(new MonolithContainer(config));
            try
            {
                handler.Init();
                handler.LoadSignalData(signals);
                handler.LoadMapData(map);
                test(handler);
            }
            finally
            {
                // Disposal is in finally, so a failed assertion still releases the handler.
                handler.Dispose();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BrightestVoxelIsThePointReflector(bool doHilbert)
        {
            // An 8 by 8 grid every 5 mm with 1024 samples, the same scan the example program
            // prints.
            MonolithConfig config = Config(8, 8, 1024);
            config.DoHilbert = doHilbert;
            var container = new MonolithContainer(config);
            WithHandler(config, PointReflectorScan(config, 15, 20, 30), AllRecorded(config), handler =>
            {
                handler.Do();
                float[] volume = handler.ReadData();

                // One float per voxel.
                Assert.Equal(container.Nx * container.Ny * container.Nz, volume.Length);
                // Flat index ix + Nx·(iy + Ny·iz) for voxel (3, 4, 6), which at 5 mm voxels is 15,
                // 20, 30 mm, the reflector. Both envelopes must find it.
                Assert.Equal(3 + container.Nx * (4 + container.Ny * 6), ArgMax(volume));
            });
        }

        [Fact]
        public void DoTimeLogsEveryStageAndReadDataFollowsTheRuns()
        {
            MonolithConfig config = Config(4, 4, 512);
            float[] scan = PointReflectorScan(config, 5, 5, 15);
            WithHandler(config, scan, AllRecorded(config), handler =>
            {
                // Before any run there is no volume to read.
                Assert.Null(handler.ReadData());

                handler.Do();
                float[] expected = handler.ReadData();
                // The stages run in place, so the scan is loaded again for the second run.
                handler.LoadSignalData(scan);
                handler.Do_Time();

                // TimeLog holds one entry per stage, in the order they run.
                Assert.Equal(new[] { "NORM", "FILTER", "REGULAR", "SCALE", "ENVELOPE", "SAFT" }, handler.TimeLog.Keys);
                // Timing the run does not change its output. The second volume equals the first,
                // element by element.
                Assert.Equal(expected, handler.ReadData());
                Assert.Contains(expected, v => v > 0);

                handler.LoadSignalData(scan);
                // Loading new signals drops the earlier volume, so ReadData is null again until
                // the next run.
                Assert.Null(handler.ReadData());
            });
        }

        [Fact]
        public void ClearedSignalsOrMapGiveAnEmptyVolume()
        {
            MonolithConfig config = Config(4, 4, 512);
            float[] scan = PointReflectorScan(config, 5, 5, 15);
            WithHandler(config, scan, AllRecorded(config), handler =>
            {
                // A null signal load empties the signal data. The pipeline still runs and gives an
                // all-zero volume.
                handler.LoadSignalData(null);
                handler.Do();
                Assert.All(handler.ReadData(), v => Assert.Equal(0, v));

                handler.LoadSignalData(scan);
                // The same holds when the signals are back but the map is cleared.
                handler.LoadMapData(null);
                handler.Do();
                Assert.All(handler.ReadData(), v => Assert.Equal(0, v));
            });
        }

        [Fact]
        public void NormalizationAndScaleUseRecordedSignalsOnly()
        {
            // Signal 1 deviates three times as much as signal 0, around an offset; signal 2 is not
            // recorded.
            MonolithConfig config = Config(3, 1, Length);
            // DataCount 2 matches the two 1s in the map below.
            config.DataCount = 2;
            var signals = new float[3 * Length];
            for (int t = 0; t < Length; t++)
            {
                // Amplitude 2√2 gives a deviation of about 2. Signal 1 has amplitude 6√2, a
                // deviation of about 6, around a mean of 1.
                signals[t] = Tone(t, SignalFrequency, 2 * (float)Math.Sqrt(2));
                signals[Length + t] = Tone(t, SignalFrequency, 6 * (float)Math.Sqrt(2)) + 1;
                // A constant, unrecorded signal. If it counted, it would change StdSum.
                signals[2 * Length + t] = 100;
            }
            WithHandler(config, signals, new[] { 1, 1, 0 }, handler =>
            {
                handler.Normalize();
                float[] normalized = handler.Signals;
                // Each recorded signal ends with unit deviation, to three decimals, whatever its
                // offset.
                Assert.Equal(1, Deviation(normalized, 0, Length), 3);
                Assert.Equal(1, Deviation(normalized, Length, Length), 3);
                // The unrecorded signal is left untouched at 100.
                Assert.Equal(100, normalized[2 * Length]);
                // StdSum is the mean deviation of the recorded signals before normalization, about
                // (2 + 6) / 2 = 4. Signal 2 does not count.
                Assert.Equal((Deviation(signals, 0, Length) + Deviation(signals, Length, Length)) / 2, handler.StdSum, 3);

                handler.Scale();
                float[] scaled = handler.Signals;
                for (int i = 0; i < scaled.Length; i++)
                {
                    // Scaling multiplies every sample by StdSum. That includes the unrecorded
                    // 100s, since the loop checks all of them.
                    Assert.Equal(normalized[i] * handler.StdSum, scaled[i], 3);
                }
            });
        }

        [Fact]
        public void GaussFilterKeepsOnlyTheSignalFrequency()
        {
            MonolithConfig config = Config(1, 1, Length);
            var signals = new float[Length];
            for (int t = 0; t < Length; t++)
            {
                // A 5 MHz tone and a 15 MHz tone of equal amplitude.
                signals[t] = Tone(t, SignalFrequency, 1) + Tone(t, 3 * SignalFrequency, 1);
            }
            WithHandler(config, signals, new[] { 1 }, handler =>
            {
                handler.Filter();
                float[] filtered = handler.Signals;
                // Away from the ends, over whole cycles of both, the amplitude of each tone in the
                // filtered signal.
                double nearRe = 0, nearIm = 0, farRe = 0, farIm = 0;
                // Samples 64 to 183 are 120 samples: 12 cycles of the 5 MHz tone (10 samples each)
                // and 36 of the 15 MHz tone (10/3 samples each). Correlating against each
                // frequency then picks out that tone's amplitude.
                for (int t = 64; t < 184; t++)
                {
                    double near = 2 * Math.PI * SignalFrequency / AdcFrequency * t, far = 3 * near;
                    nearRe += filtered[t] * Math.Cos(near);
                    nearIm += filtered[t] * Math.Sin(near);
                    farRe += filtered[t] * Math.Cos(far);
                    farIm += filtered[t] * Math.Sin(far);
                }
                double nearAmplitude = Math.Sqrt(nearRe * nearRe + nearIm * nearIm);
                double farAmplitude = Math.Sqrt(farRe * farRe + farIm * farIm);
                // The filter must cut the 15 MHz tone to below 1% of what remains of the 5 MHz
                // tone.
                Assert.True(farAmplitude < 0.01 * nearAmplitude, $"near {nearAmplitude}, far {farAmplitude}");
            });
        }

        [Fact]
        public void RejectionRemovesTheBackgroundOfTheRecordedSignals()
        {
            // Three recorded signals share a background; their own parts add up to zero. The
            // fourth is not recorded and must not count.
            MonolithConfig config = Config(4, 1, Length);
            config.DataCount = 3;
            var signals = new float[4 * Length];
            var own = new float[4 * Length];
            for (int t = 0; t < Length; t++)
            {
                // A 2.5 MHz tone of amplitude 3 plus an offset of 0.5, shared by the three
                // recorded signals.
                float background = Tone(t, SignalFrequency / 2, 3) + 0.5f;
                own[t] = Tone(t, SignalFrequency, 1);
                // Signal 0's own part is a tone, signal 1's is its negative, and signal 2's stays
                // at the array's zeros, so the three sum to zero at every sample.
                own[Length + t] = -own[t];
                for (int s = 0; s < 3; s++)
                {
                    signals[s * Length + t] = own[s * Length + t] + background;
                }
                // A constant 50 that would shift the background if the unrecorded signal were
                // counted.
                signals[3 * Length + t] = 50;
            }
            WithHandler(config, signals, new[] { 1, 1, 1, 0 }, handler =>
            {
                handler.Reject();
                float[] rejected = handler.Signals;
                for (int i = 0; i < 3 * Length; i++)
                {
                    // The mean of the three recorded signals at each sample is the background
                    // alone. The expected values are therefore each signal minus that mean, which
                    // is its own part.
                    Assert.Equal(own[i], rejected[i], 3);
                }
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EnvelopeOfASteadyToneStaysLevel(bool doHilbert)
        {
            MonolithConfig config = Config(1, 1, Length);
            config.DoHilbert = doHilbert;
            var signals = new float[Length];
            for (int t = 0; t < Length; t++)
            {
                // A steady 5 MHz tone of amplitude 2, whose envelope should be flat.
                signals[t] = Tone(t, SignalFrequency, 2);
            }
            WithHandler(config, signals, new[] { 1 }, handler =>
            {
                handler.Envelope();
                float[] complex = handler.Complex;
                // The magnitude of the pair at sample 128, the middle of the signal, stored at
                // Length and Length + 1. It is the level the other samples are compared with.
                float level = (float)Math.Sqrt(complex[Length] * complex[Length] + complex[Length + 1] * complex[Length + 1]);
                if (doHilbert)
                {
                    // Only the Hilbert path must match the tone's amplitude of 2, to one decimal.
                    // The Gaussian path is checked for flatness only.
                    Assert.Equal(2, level, 1);
                }
                // Sample 64 to sample 191, away from both ends: each magnitude must stay within 5%
                // of the middle level.
                for (int t = 64; t < Length - 64; t++)
                {
                    float magnitude = (float)Math.Sqrt(complex[2 * t] * complex[2 * t] + complex[2 * t + 1] * complex[2 * t + 1]);
                    Assert.True(Math.Abs(magnitude - level) < 0.05 * level, $"t {t}: {magnitude} against {level}");
                }
            });
        }
    }
}
