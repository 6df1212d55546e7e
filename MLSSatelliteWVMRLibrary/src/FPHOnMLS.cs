/*
 * Maps one FPH water-vapour profile onto the MLS median a priori pressure grid. The work is done
 * inside the constructor. It drops rows with any NaN, splits the cleaned profile at its highest
 * altitude into an ascent half and a reversed descent half, and picks one half. It trims the a
 * priori profile to the pressures that half can cover and loads the averaging kernel file for the
 * given MLS version. It then runs MLSCalculations.MLSConvol twice on the same inputs, once as
 * AVG_KER and once as LST_SQR. Row 0 of each result fills the public lists, which all line up with
 * FPHOnMLSPressureValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MLSSatelliteWVMRLibrary
{
    public class FPHOnMLS
    {
        /// <summary>
        /// Receives the cleaned WVMR, pressure and altitude lists of the chosen half, in matching
        /// order and length; it is called only after both convolutions succeed.
        /// </summary>
        public delegate void FPHInputDataUsedCallback(List<double> wvmrClean,List<double> pressureClean,List<double> altitudeClean);

        /// <summary>
        /// AVG_KER results, one value per entry of FPHOnMLSPressureValues and in the same order.
        /// </summary>
        List<double> fphOnMLSWVMRAKValues;
        public List<double> FPHOnMLSWVMRAKValues { get { return fphOnMLSWVMRAKValues; } }

        /// <summary>
        /// LST_SQR results, aligned with FPHOnMLSPressureValues in the same way as the AVG_KER
        /// list.
        /// </summary>
        List<double> fphOnMLSWVMRLSValues;
        public List<double> FPHOnMLSWVMRLSValues { get { return fphOnMLSWVMRLSValues; } }

        /// <summary>
        /// The filtered a priori pressure list; both result lists are on this grid.
        /// </summary>
        List<double> fphOnMLSPressureValues;
        public List<double> FPHOnMLSPressureValues { get { return fphOnMLSPressureValues; } }

        /// <summary>
        /// After construction this holds "ascent" or "descent", naming the half of the profile that
        /// was used.
        /// </summary>
        public string FPHAscentDescentMode { get; private set; }

        /// <summary>
        /// The chosen half taken from the unfiltered lists, so NaN rows are kept; it is split at
        /// the peak of the raw altitude list, not the cleaned one.
        /// </summary>
        public List<double> FPHPressureHalfProfileFull { get; private set; }
        public List<double> FPHAltitudeHalfProfileFull { get; private set; }

        /// <summary>
        /// Preconditions: non-empty MLS and FPH lists, three FPH lists of equal length, and V3 or
        /// V4. The kernel file is opened by a relative name, so it must sit in the working
        /// directory. Failures inside the convolution step are rethrown keeping only the original
        /// message.
        /// </summary>
        public FPHOnMLS(List<double> mlsMedianWVMRList, List<double> mlsMedianPressureList, double stationLatitude, double stationLongitude, List<double> fphWVMRList, List<double> fphPressureList, List<double> fphAltitudeList, FPHInputDataUsedCallback fphInputDataUsed,MLSVersion mlsVersion)
        {
            if (mlsMedianWVMRList == null || mlsMedianWVMRList.Count==0) { throw new Exception("No MLS data supplied for FPH on MLS calcs"); }
            if(fphWVMRList == null || fphWVMRList.Count==0) { throw new Exception("No FPH data supplied for FPH on MLS calcs"); }
            // The three FPH lists are read by the same index, so one entry per sample in each is
            // required.
            if(fphWVMRList.Count != fphPressureList.Count || fphPressureList.Count != fphAltitudeList.Count) {throw new Exception("FPH data lists count mismatch"); }

            //Get index of fph peak altitude
            int fphPeakAltitudeIndex = 0;
            // IndexOf returns the first occurrence, so if the maximum altitude appears twice the
            // split falls at the earlier one.
            if(fphWVMRList.Count != 0) { fphPeakAltitudeIndex = fphAltitudeList.IndexOf(fphAltitudeList.Max()); }

            //Filter FPH data of nan's
            List<double> fphWVMRListClean = new List<double>();
            List<double> fphPressureListClean = new List<double>();
            List<double> fphAltitudeListClean = new List<double>();
            for(int i=0;i<fphWVMRList.Count;i++)
            {
                double fphPressure = fphPressureList[i];
                double fphAltitude = fphAltitudeList[i];
                double fphWVMR = fphWVMRList[i];
                // A row is kept only if all three values are numbers, so the clean lists stay
                // aligned index for index.
                if(!Double.IsNaN(fphPressure) && !Double.IsNaN(fphAltitude) && !Double.IsNaN(fphWVMR))
                {
                    fphPressureListClean.Add(fphPressure);
                    fphAltitudeListClean.Add(fphAltitude);
                    fphWVMRListClean.Add(fphWVMR);
                }
            }

            //Get index of peak of clean fph list
            int fphPeakAltitudeIndexClean = 0;
            // This can differ from the raw peak index when NaN rows before the peak were removed,
            // which is why both indices are kept.
            if(fphWVMRListClean.Count!=0) { fphPeakAltitudeIndexClean = fphAltitudeListClean.IndexOf(fphAltitudeListClean.Max()); }

            //Filter a priori from 25 to 317mb
            List<double> mlsMedianWVMRFiltered = new List<double>();
            List<double> mlsMedianPressureFiltered = new List<double>();
            for(int i=0;i<mlsMedianPressureList.Count;i++)
            {
                double mlsPressure = mlsMedianPressureList[i];
                // A level is kept if it lies from 25 to 317 and is not above the top of the clean
                // profile. For example, with a lowest clean FPH pressure of 40, a level at 30 is
                // dropped even though it is inside 25 to 317.
                if(mlsPressure <= 317 && mlsPressure >= 25 && mlsPressure >= fphPressureListClean.Min())
                {
                    mlsMedianWVMRFiltered.Add(mlsMedianWVMRList[i]);
                    mlsMedianPressureFiltered.Add(mlsMedianPressureList[i]);
                }
            }
            // This same list is later passed to MLSConvol as the a priori pressures, so the result
            // columns map to it one to one.
            fphOnMLSPressureValues = mlsMedianPressureFiltered; //Set Model pressure list here

            //Then divide cleaned fph data list into the ascent and descent parts
            List<double> fphWVMRHalfProfileClean = null;
            List<double> fphPressureHalfProfileClean = null;
            List<double> fphAltitudeHalfProfileClean = null;
            this.FPHPressureHalfProfileFull = null;
            this.FPHAltitudeHalfProfileFull = null;
            this.FPHAscentDescentMode = "n/a";

            // The ascent half runs from index 0 through the peak inclusive. For example, 10 clean
            // samples with the peak at index 6 give an ascent of 7 samples and a descent of 3.
            List<double> fphWVMRAscentClean = fphWVMRListClean.GetRange(0, fphPeakAltitudeIndexClean + 1);
            List<double> fphPressureAscentClean = fphPressureListClean.GetRange(0, fphPeakAltitudeIndexClean + 1);
            List<double> fphAltitudeAscentClean = fphAltitudeListClean.GetRange(0, fphPeakAltitudeIndexClean + 1);

            // The descent half is everything after the peak, reversed so it runs from the last
            // sample back toward the peak, in the same direction as the ascent half.
            List<double> fphWVMRDescentClean = fphWVMRListClean.GetRange(fphPeakAltitudeIndexClean + 1, fphWVMRListClean.Count - fphPeakAltitudeIndexClean - 1);
            fphWVMRDescentClean.Reverse();
            List<double> fphPressureDescentClean = fphPressureListClean.GetRange(fphPeakAltitudeIndexClean + 1, fphPressureListClean.Count - fphPeakAltitudeIndexClean - 1);
            fphPressureDescentClean.Reverse();
            List<double> fphAltitudeDescentClean = fphAltitudeListClean.GetRange(fphPeakAltitudeIndexClean + 1, fphAltitudeListClean.Count - fphPeakAltitudeIndexClean - 1);
            fphAltitudeDescentClean.Reverse();

            // The same split is applied to the raw lists with the raw peak index; these results
            // only feed the Full properties.
            List<double> fphPressureAscent = fphPressureList.GetRange(0, fphPeakAltitudeIndex + 1);
            List<double> fphAltitudeAscent = fphAltitudeList.GetRange(0, fphPeakAltitudeIndex + 1);

            List<double> fphPressureDescent = fphPressureList.GetRange(fphPeakAltitudeIndex + 1, fphPressureList.Count() - fphPeakAltitudeIndex - 1);
            fphPressureDescent.Reverse();
            List<double> fphAltitudeDescent = fphAltitudeList.GetRange(fphPeakAltitudeIndex + 1, fphAltitudeList.Count() - fphPeakAltitudeIndex - 1);
            fphAltitudeDescent.Reverse();

            //Then determine unambiguously whether it is descent data, or ascent data
            if (fphWVMRDescentClean.Count > 5)
            {
                // Descent is chosen only if every gap between adjacent filtered a priori levels
                // contains at least one clean descent sample, and one empty gap selects ascent.
                // With fewer than two filtered levels the loop does not run and descent is chosen.
                bool isDescent = true;
                for (int i = 1; i < mlsMedianPressureFiltered.Count; i++)
                {
                    double mlsPressure1 = mlsMedianPressureFiltered[i - 1];
                    double mlsPressure2 = mlsMedianPressureFiltered[i];
                    // A sample counts as inside a gap only when level i-1 is the higher pressure,
                    // so this test relies on the a priori pressures falling along the list.
                    int count = fphPressureDescentClean.Where(fph => fph <= mlsPressure1 && fph >= mlsPressure2).Count();
                    if (count <= 0) { isDescent = false; break; }
                }
                if (isDescent)
                {
                    FPHAscentDescentMode = "descent";
                    fphWVMRHalfProfileClean = fphWVMRDescentClean;
                    fphPressureHalfProfileClean = fphPressureDescentClean;
                    fphAltitudeHalfProfileClean = fphAltitudeDescentClean;
                    this.FPHPressureHalfProfileFull = fphPressureDescent;
                    this.FPHAltitudeHalfProfileFull = fphAltitudeDescent;
                }
                else
                {
                    FPHAscentDescentMode = "ascent";
                    fphWVMRHalfProfileClean = fphWVMRAscentClean;
                    fphPressureHalfProfileClean = fphPressureAscentClean;
                    fphAltitudeHalfProfileClean = fphAltitudeAscentClean;
                    this.FPHPressureHalfProfileFull = fphPressureAscent;
                    this.FPHAltitudeHalfProfileFull = fphAltitudeAscent;
                }
            }
            else //The data is too sparse to determine ascent or descent based on pressure, so we have to default to ascent
            {
                // This branch is taken when five or fewer clean descent samples remain after the
                // peak.
                FPHAscentDescentMode = "ascent";
                fphWVMRHalfProfileClean = fphWVMRAscentClean;
                fphPressureHalfProfileClean = fphPressureAscentClean;
                fphAltitudeHalfProfileClean = fphAltitudeAscentClean;
                this.FPHPressureHalfProfileFull = fphPressureAscent;
                this.FPHAltitudeHalfProfileFull = fphAltitudeAscent;
            }
            Console.WriteLine("Using " + this.FPHAscentDescentMode + " fph data");

            //Get kernel from file
            MLSAveragingKernel mlsKernel = new MLSAveragingKernel();
            // Each MLS version has its own kernel file; the a priori levels must match that file's
            // levels within 0.1, or MLSConvol throws.
            if (mlsVersion == MLSVersion.V3) { mlsKernel.LoadKernel("MLS-Aura_L2AK-H2O-Eq_v03-30_0000d000.txt"); }
            else if(mlsVersion == MLSVersion.V4) { mlsKernel.LoadKernel("MLS-Aura_L2AK-H2O-LAT0N_v04-2x_0000d000.txt"); }
            else { throw new Exception("Unrecognized MLS version number when choosing kernel"); }

            //Do the real calcs here
            fphOnMLSWVMRAKValues = new List<double>();
            fphOnMLSWVMRLSValues = new List<double>();
            // Any exception raised here, including the size checks and errors thrown by the
            // callback, is replaced by a new Exception that carries only the prefixed message.
            try
            {
                // Both calls take the same chosen half and the same filtered a priori profile;
                // only the convolution type differs.
                MathNet.Numerics.LinearAlgebra.Double.DenseMatrix outputagakmatrix = MLSCalculations.MLSConvol(
                    fphWVMRHalfProfileClean.ToArray(),
                    fphPressureHalfProfileClean.ToArray(),
                    mlsMedianWVMRFiltered.ToArray(),
                    mlsMedianPressureFiltered.ToArray(),
                    mlsKernel.ToMatrix(),
                    mlsKernel.PressureLevels.ToArray(),
                    MLSCalculations.ConvolutionType.AVG_KER);
                MathNet.Numerics.LinearAlgebra.Double.DenseMatrix outputlstsqrmatrix = MLSCalculations.MLSConvol(
                    fphWVMRHalfProfileClean.ToArray(),
                    fphPressureHalfProfileClean.ToArray(),
                    mlsMedianWVMRFiltered.ToArray(),
                    mlsMedianPressureFiltered.ToArray(),
                    mlsKernel.ToMatrix(),
                    mlsKernel.PressureLevels.ToArray(),
                    MLSCalculations.ConvolutionType.LST_SQR);
                // MLSConvol returns a 1×n row matrix; n must equal the filtered a priori count for
                // the results to line up with FPHOnMLSPressureValues.
                if (outputagakmatrix.ColumnCount != mlsMedianPressureFiltered.Count)
                    { throw new Exception("Resulting FPH on MLS AK matrix size does not match a priori MLS median profile"); }
                if (outputlstsqrmatrix.ColumnCount != mlsMedianPressureFiltered.Count)
                    { throw new Exception("Resulting FPH on MLS Lst Sqr matrix size does not match a priori MLS median profile"); }
                // Only row 0 exists, so each column j gives the value at filtered pressure level
                // j.
                for (int j = 0; j < outputagakmatrix.ColumnCount; j++)
                {
                    fphOnMLSWVMRAKValues.Add(outputagakmatrix[0, j]);
                    fphOnMLSWVMRLSValues.Add(outputlstsqrmatrix[0, j]);
                }
                if (fphInputDataUsed != null)
                {
                    fphInputDataUsed(fphWVMRHalfProfileClean, fphPressureHalfProfileClean, fphAltitudeHalfProfileClean);
                }
            }
            catch (Exception ex) { throw new Exception("Error calculating FPH on MLS (during matrix convolutions section): " + ex.Message); }
        }
    }
}
