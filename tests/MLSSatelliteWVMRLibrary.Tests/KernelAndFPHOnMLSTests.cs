/*
 * Checks the MLS averaging-kernel loader, the kernel convolution in MLSCalculations and FPHOnMLS,
 * which puts a balloon profile onto MLS levels. Inputs are the shipped kernel files and synthetic
 * profiles built on Swath.Grid. The convolution input is a straight line in ln(vmr) against log10
 * p, so the expected value at each output level can be computed directly. The FPHOnMLS flights
 * give the ascent and the descent different mixing ratios, so the regridded value shows which leg
 * was chosen. A callback captures the samples FPHOnMLS passes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;
using Xunit;

namespace MLSSatelliteWVMRLibrary.Tests
{
    public class KernelAndFPHOnMLSTests
    {
        /// <summary>
        /// Both kernel files are opened by relative name, so they must sit in the working directory
        /// of the test run.
        /// </summary>
        private const string V3Kernel = "MLS-Aura_L2AK-H2O-Eq_v03-30_0000d000.txt";
        private const string V4Kernel = "MLS-Aura_L2AK-H2O-LAT0N_v04-2x_0000d000.txt";

        [Fact]
        public void ShippedKernelsLoadAsFiftyFiveLevelMatrices()
        {
            MLSAveragingKernel kernel = new MLSAveragingKernel();
            foreach (string file in new[] { V3Kernel, V4Kernel })
            {
                kernel.LoadKernel(file);
                Assert.Equal(55, kernel.PressureLevels.Count);
                // The kernel levels must match the synthetic grid to within 0.01 hPa, so that
                // profiles built on Swath.Grid line up with the kernel.
                Assert.Equal(Swath.Grid, kernel.PressureLevels, (x, y) => Math.Abs(x - y) < 0.01);
                DenseMatrix matrix = kernel.ToMatrix();
                Assert.Equal(55, matrix.RowCount);
                Assert.Equal(55, matrix.ColumnCount);
                // The element at row and column 54, the lowest pressure of the grid, must read
                // exactly 1.0 in both versions.
                Assert.Equal(1.0, kernel[54][54]);
            }
        }

        [Fact]
        public void MalformedOrMissingKernelFilesThrow()
        {
            string file = Path.GetTempFileName();
            List<string> lines = File.ReadAllLines(V4Kernel).ToList();
            // The eighth line (index 7) of an otherwise valid V4 kernel is overwritten, and the
            // loader must treat this as a format error rather than parse past it.
            lines[7] = "Levels: 55";
            File.WriteAllLines(file, lines);
            Exception exception = Assert.Throws<Exception>(() => new MLSAveragingKernel().LoadKernel(file));
            Assert.StartsWith("Unexpected kernel format", exception.Message);

            // A path that does not exist must raise as well.
            Assert.Throws<Exception>(() => new MLSAveragingKernel().LoadKernel(file + ".missing"));
        }

        /// <summary>
        /// Takes count consecutive grid pressures starting at index first; Levels(6, 14) gives
        /// indices 6 to 19, about 316.2 down to 26.1 hPa.
        /// </summary>
        private static double[] Levels(int first, int count) => Swath.Grid.Skip(first).Take(count).ToArray();

        [Fact]
        public void ConvolutionReproducesAProfileLinearInLogSpace()
        {
            MLSAveragingKernel kernel = new MLSAveragingKernel();
            kernel.LoadKernel(V4Kernel);
            // ln(vmr) = 1 + 0.8·(−log10 p), sampled finely between the first and last output level.
            double[] pIn = Enumerable.Range(0, 200).Select(i => 316 * Math.Pow(10, -i * Math.Log10(316 / 26.2) / 199)).ToArray();
            double[] vmrIn = pIn.Select(p => Math.Exp(1 - 0.8 * Math.Log10(p))).ToArray();
            double[] aPrioriP = Levels(6, 14);
            double[] aPrioriVMR = Enumerable.Repeat(4.0, 14).ToArray();

            // Both methods get the same inputs, so only the convolution type differs between the
            // two results.
            DenseMatrix leastSquares = MLSCalculations.MLSConvol(vmrIn, pIn, aPrioriVMR, aPrioriP, kernel.ToMatrix(), kernel.PressureLevels.ToArray(), MLSCalculations.ConvolutionType.LST_SQR);
            DenseMatrix averagingKernel = MLSCalculations.MLSConvol(vmrIn, pIn, aPrioriVMR, aPrioriP, kernel.ToMatrix(), kernel.PressureLevels.ToArray(), MLSCalculations.ConvolutionType.AVG_KER);

            Assert.Equal(14, leastSquares.ColumnCount);
            for (int k = 0; k < 14; k++)
            {
                // For example, the 100 hPa level (grid index 12) expects exp(1 − 0.8·2) =
                // exp(−0.6) ≈ 0.549.
                Assert.Equal(Math.Exp(1 - 0.8 * Math.Log10(aPrioriP[k])), leastSquares[0, k], 6);
                // For this profile the averaging-kernel result must agree with least squares to
                // nine decimals.
                Assert.Equal(leastSquares[0, k], averagingKernel[0, k], 9);
            }

            // Scaling every a priori pressure by 1.01 moves it off the kernel levels, and
            // MLSConvol must then refuse the request.
            double[] offGrid = aPrioriP.Select(p => p * 1.01).ToArray();
            Assert.Throws<Exception>(() => MLSCalculations.MLSConvol(vmrIn, pIn, aPrioriVMR, offGrid, kernel.ToMatrix(), kernel.PressureLevels.ToArray(), MLSCalculations.ConvolutionType.LST_SQR));
        }

        /// <summary>
        /// A balloon flight up to 20 hPa at 5 ppmv, then down again at 7 ppmv in descentSamples samples.
        /// </summary>
        private static (List<double> vmr, List<double> pressure, List<double> altitude) Flight(int descentSamples)
        {
            List<double> vmr = new List<double>(), pressure = new List<double>(), altitude = new List<double>();
            for (int i = 0; i <= 300; i++)
            {
                // With i from 0 to 300 there are 301 ascent samples, falling geometrically from
                // 1000 hPa to 1000/50 = 20 hPa. Altitude uses a 7 km scale height, so 20 hPa sits
                // at 7·ln 50 ≈ 27.4 km.
                double p = 1000 * Math.Pow(50, -i / 300.0);
                vmr.Add(5); pressure.Add(p); altitude.Add(-7 * Math.Log(p / 1000));
            }
            for (int i = 1; i <= descentSamples; i++)
            {
                // The descent starts one step below 20 hPa and reaches 1000 hPa at i =
                // descentSamples. With 5 samples the pressures are about 43.7, 95.6, 209, 457 and
                // 1000 hPa.
                double p = 20 * Math.Pow(50, i / (double)descentSamples);
                vmr.Add(7); pressure.Add(p); altitude.Add(-7 * Math.Log(p / 1000));
            }
            return (vmr, pressure, altitude);
        }

        /// <summary>
        /// MLS median handed to FPHOnMLS, 4 ppmv at all 55 levels.
        /// </summary>
        private static readonly List<double> MedianVMR = Enumerable.Repeat(4.0, 55).ToList();

        [Fact]
        public void FPHOnMLSRegridsTheDescentWhenItCoversEveryLevel()
        {
            (List<double> vmr, List<double> pressure, List<double> altitude) = Flight(150);
            // The callback stores the VMR samples that FPHOnMLS passes on, which shows which leg
            // it used.
            List<double> used = null;
            FPHOnMLS result = new FPHOnMLS(MedianVMR, Swath.Grid.ToList(), 40, -105, vmr, pressure, altitude,
                (w, p, a) => used = w, MLSVersion.V4);

            // With 150 samples the descent covers all fourteen output levels, so it is chosen.
            // Every regridded value must be its 7 ppmv, and the callback must get exactly the 150
            // descent samples and none of the ascent.
            Assert.Equal("descent", result.FPHAscentDescentMode);
            Assert.Equal(Levels(6, 14), result.FPHOnMLSPressureValues);
            Assert.All(result.FPHOnMLSWVMRAKValues, v => Assert.Equal(7, v, 6));
            Assert.All(result.FPHOnMLSWVMRLSValues, v => Assert.Equal(7, v, 6));
            Assert.Equal(14, result.FPHOnMLSWVMRLSValues.Count);
            Assert.Equal(Enumerable.Repeat(7.0, 150), used);
        }

        [Fact]
        public void FPHOnMLSFallsBackToTheAscentAndDropsNaNSamples()
        {
            (List<double> vmr, List<double> pressure, List<double> altitude) = Flight(5);
            // One NaN in the VMR and one in the pressure, both within the ascent, must each drop
            // their whole sample.
            vmr[100] = double.NaN;
            pressure[120] = double.NaN;
            List<double> usedPressure = null;
            FPHOnMLS result = new FPHOnMLS(MedianVMR, Swath.Grid.ToList(), 40, -105, vmr, pressure, altitude,
                (w, p, a) => usedPressure = p, MLSVersion.V3);

            // The five descent samples are too sparse, so the ascent's 5 ppmv is used; its 301
            // samples minus the two NaN samples leave 299.
            Assert.Equal("ascent", result.FPHAscentDescentMode);
            Assert.All(result.FPHOnMLSWVMRAKValues, v => Assert.Equal(5, v, 6));
            Assert.Equal(14, result.FPHOnMLSWVMRAKValues.Count);
            Assert.Equal(299, usedPressure.Count);
            Assert.DoesNotContain(usedPressure, double.IsNaN);
        }

        [Fact]
        public void FPHOnMLSRejectsBadInput()
        {
            (List<double> vmr, List<double> pressure, List<double> altitude) = Flight(150);
            List<double> grid = Swath.Grid.ToList();
            // Each call breaks one precondition: an unknown MLS version, an empty median list, an
            // empty VMR list, or a pressure list one shorter than the VMR list.
            Assert.Throws<Exception>(() => new FPHOnMLS(MedianVMR, grid, 0, 0, vmr, pressure, altitude, null, MLSVersion.UNKNOWN));
            Assert.Throws<Exception>(() => new FPHOnMLS(new List<double>(), grid, 0, 0, vmr, pressure, altitude, null, MLSVersion.V4));
            Assert.Throws<Exception>(() => new FPHOnMLS(MedianVMR, grid, 0, 0, new List<double>(), pressure, altitude, null, MLSVersion.V4));
            Assert.Throws<Exception>(() => new FPHOnMLS(MedianVMR, grid, 0, 0, vmr, pressure.Skip(1).ToList(), altitude, null, MLSVersion.V4));
        }
    }
}
