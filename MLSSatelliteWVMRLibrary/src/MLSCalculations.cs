/*
 * MLSConvol maps a profile (vmrIn on pIn) onto the a priori pressure grid, working in -log10
 * pressure and natural-log mixing ratio. GetETA builds one piecewise-linear "hat" weight per a
 * priori level, evaluated at each input sample. GetCoeffs fits those hats to the log samples by
 * least squares and, for AVG_KER, blends the fit with the log a priori through the kernel block.
 * MLSConvol exponentiates the result back. The remaining helpers apply element-wise operations to
 * copies, rotate an array, or write a matrix to a text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace MLSSatelliteWVMRLibrary
{
    public class MLSCalculations
    {
        public enum ConvolutionType { AVG_KER, LST_SQR }; //temporary for switching between lst sqr and avgker

        /// <summary>
        /// Rotates the data: a positive shift moves the last element to the front, and a negative
        /// shift moves the first to the back. For example, {1,2,3} with 1 gives {3,1,2}, and with
        /// -1 gives {2,3,1}.
        /// </summary>
        private static LinkedList<double> Shift(double[] data, int shiftValue)
        {
            LinkedList<double> linkedList = new LinkedList<double>(data);

            if (shiftValue > 0)
            {
                for (int i = 0; i < shiftValue; i++)
                {
                    linkedList.AddFirst(linkedList.Last<double>());
                    linkedList.RemoveLast();
                }
            }
            else
            {
                for (int i = 0; i < Math.Abs(shiftValue); i++)
                {
                    linkedList.AddLast(linkedList.First<double>());
                    linkedList.RemoveFirst();
                }
            }

            return linkedList;
        }
        private static DenseMatrix MatrixPointwise(DenseMatrix inputMatrix, Func<double, double> expression)
        {
            // The input is copied first, so the caller's matrix is left unchanged.
            DenseMatrix outputMatrix = DenseMatrix.OfMatrix(inputMatrix);
            for (int i = 0; i < outputMatrix.RowCount; i++)
            {
                for (int j = 0; j < outputMatrix.ColumnCount; j++)
                {
                    outputMatrix[i, j] = expression(outputMatrix[i, j]);
                }
            }
            return outputMatrix;
        }
        private static double[] ArrayPointwise(double[] inputArray, Func<double, double> expression)
        {
            double[] outputArray = new double[inputArray.Length];
            inputArray.CopyTo(outputArray, 0);
            for (int i = 0; i < outputArray.Length; i++)
            {
                outputArray[i] = expression(outputArray[i]);
            }

            return outputArray;
        }
        private static DenseMatrix ApplyMinimumThreshold(DenseMatrix matrix, double threshold)
        {
            // This is max(y, threshold) for each element; GetETA uses it with 0 to clip the ramps.
            return MatrixPointwise(matrix, y => y < threshold ? threshold : y);
        }
        private static DenseMatrix PointwiseAdd(DenseMatrix matrix, double value)
        {
            return MatrixPointwise(matrix, y => y + value);
        }
        private static DenseMatrix SubtractMatrixFromValue(double value, DenseMatrix matrix)
        {
            return MatrixPointwise(matrix, y => value - y);
        }
        private static double[] SubtractArrayFromValue(double value, double[] array)
        {
            return ArrayPointwise(array, y => value - y);
        }
        private static DenseMatrix MatrixEXP(DenseMatrix matrix)
        {
            return MatrixPointwise(matrix, y => Math.Exp(y));
        }
        private static double[] NegLog10Vector(double[] data)
        {
            return ArrayPointwise(data, y => (-1) * Math.Log(y, 10));
        }
        private static double[] NaturalLogVector(double[] data)
        {
            return ArrayPointwise(data, y => Math.Log(y, Math.E));
        }
        private static void OutputMatrix(String name, DenseMatrix matrix) { OutputMatrix(name, matrix, false); }
        /// <summary>
        /// Writes to "matrix output.txt" in the working directory, with each value 15 characters
        /// wide and 6 decimals.
        /// </summary>
        private static void OutputMatrix(String name, DenseMatrix matrix, bool clearFile) //truncates the file if clearFile is set to true
        {
            StreamWriter sw = null;
            if (clearFile) { sw = new StreamWriter(new FileStream("matrix output.txt", FileMode.Create)); }
            else { sw = new StreamWriter(new FileStream("matrix output.txt", FileMode.Append)); }
            sw.WriteLine(name);
            for (int i = 0; i < matrix.RowCount; i++)
            {
                for (int j = 0; j < matrix.ColumnCount; j++)
                {
                    sw.Write(String.Format("{0,15:0.000000}", matrix[i, j]));
                }
                sw.WriteLine();
            }
            sw.Close();
        }

        /// <summary>
        /// Iterates thorough the array input looking for the minimum absolute difference between values in array and the input value
        /// </summary>
        /// <param name="array">The target array to search</param>
        /// <param name="searchValue">The number to get the nearest value for within the array</param>
        /// <returns>The index of the value (searchValue) in the array or -1 if no match was found</returns>
        private static int IndexOfMinDifference(double[] array, double searchValue){
            // The test is a strict less-than, so a tie keeps the earlier index; -1 is returned
            // only when the array is empty.
            int result = -1;
            double tempMinDif = double.MaxValue;
            for(int i = 0; i < array.Length; i++){
                double currentDif = Math.Abs(array[i]-searchValue);
                if(currentDif < tempMinDif){
                    tempMinDif = currentDif;
                    result = i;
                }
            }
            return result;
        }

        public static DenseMatrix MLSConvol(double[] vmrIn, double[] pIn, double[] aPrioriVMR, double[] aPrioriP, DenseMatrix ak, double[] akPress, ConvolutionType type)
       {
            // The kernel levels nearest the first and last a priori pressures bound the slice. For
            // example, nearest indices 5 and 12 give start 5 and count 8. This needs the a priori
            // to run in the same order as akPress.
            int start = IndexOfMinDifference(akPress, aPrioriP[0]);
            int count = (IndexOfMinDifference(akPress, aPrioriP[aPrioriP.Length - 1]) - start) + 1;
            List<double> temp = new List<double>(akPress);
            List<double> aprioriPressure2 = temp.GetRange(start, count);

            // confirm that a priori pressure = aprioriPressure2
            for (int k = 0; k < aPrioriP.Length; k++)
            {
                // Each a priori level must lie within 0.1 of the kernel level at the same offset.
                // If the a priori is longer than the slice, the indexing throws instead.
                if (Math.Abs(aPrioriP[k] - aprioriPressure2[k]) > 0.1)
                { 
                    throw new Exception("Averaging kernel must contain identical pressure levels to apriori!"); 
                }
            }

            // This takes the square block of kernel rows and columns covering the a priori levels.
            DenseMatrix subak = (DenseMatrix)ak.SubMatrix(start, count, start, count); // row offset, row count, col offset, col count             
            // Pressures become -log10, so 100 becomes -2, and mixing ratios become natural logs.
            // The a priori becomes a 1×n row, and the 1×n result is exponentiated back to mixing
            // ratio.
            return MatrixEXP(GetCoeffs(NegLog10Vector(pIn), NaturalLogVector(vmrIn), NegLog10Vector(aPrioriP), subak, new DenseMatrix(1, aPrioriVMR.Length, NaturalLogVector(aPrioriVMR)), type));
        }

        private static DenseMatrix GetCoeffs(double[] xIn, double[] yIn, double[] xOut, DenseMatrix avgKer, DenseMatrix apri, ConvolutionType type)
        {          
            // B is a 1×m row holding the log samples.
            DenseMatrix B = new DenseMatrix(1, yIn.Length, yIn);
            DenseMatrix answer = null;
                    
            if (type == ConvolutionType.LST_SQR)
            {
                DenseMatrix eta = GetETA(xOut, xIn);
                // Solves for the 1×n coefficients c that best fit B as c·η, through the normal
                // equations. This needs η·ηᵀ to be invertible.
                answer = (DenseMatrix)(B * eta.Transpose() * (eta * eta.Transpose()).Inverse());                
            }
            else if (type == ConvolutionType.AVG_KER)
            {
                DenseMatrix eta = GetETA(xOut, xIn);
                // Computes apri + (c − apri)·A: a kernel of identity returns c, and a zero kernel
                // returns the a priori.
                answer = apri + (DenseMatrix)((B * eta.Transpose() * (eta * eta.Transpose()).Inverse()) - apri) * avgKer; 
            }
            else
            {
                throw new Exception("Unsupported convolution type: " + type.ToString());
            }

            return answer;
        }
        private static DenseMatrix GetETA(double[] zBasis, double[] zGrid) //eta represents dy/dz (for a given layer) or how much the mixing ratio value for a layer changes
                                                                           //if the altitude for that layer is off a little bit
        {
            DenseMatrix eta = null;
            
            // The basis is the a priori grid (n levels) and the grid is the input samples (m); eta
            // is n×m.
            int zOutSize = zGrid.Length;
            int zBasisSize = zBasis.Length;
            if (zBasisSize > 1)
            {
                DenseMatrix _zBasis = new DenseMatrix(zBasisSize, 1, zBasis);
                DenseMatrix _zOut = new DenseMatrix(zOutSize, 1, zGrid);

                // Each of the n rows holds the full input grid.
                DenseMatrix gridByRow = (DenseMatrix)(CreateMatrix.Dense<double>(zBasisSize, 1, 1) * _zOut.Transpose());
                DenseMatrix onesColumn = (DenseMatrix)CreateMatrix.Dense<double>(zOutSize, 1, 1);
                // Element (i,j) is basis i-1 and, on the next lines, basis i+1. The rotation wraps
                // at the first and last rows, which are rebuilt below.
                DenseMatrix previousBasis = (DenseMatrix)(new DenseMatrix(zBasisSize, 1, Shift(zBasis, 1).ToArray()) * onesColumn.Transpose()); // shift z_basis to the right
                DenseMatrix currentBasis = (DenseMatrix)(_zBasis * onesColumn.Transpose());
                DenseMatrix nextBasis = (DenseMatrix)(new DenseMatrix(zBasisSize, 1, Shift(zBasis, -1).ToArray()) * onesColumn.Transpose());// shift z_basis to the left

                // These edge ratios assume the basis increases, which -log10 gives for falling
                // pressures.
                DenseMatrix risingEdge = (DenseMatrix)((gridByRow - previousBasis).PointwiseDivide(currentBasis - previousBasis));
                DenseMatrix fallingEdge = (DenseMatrix)((gridByRow - currentBasis).PointwiseDivide(nextBasis - currentBasis));
                // max(r,0)−max(r−1,0) ramps from 0 to 1 between levels i-1 and i. Subtracting the
                // same ramp on the falling edge brings it back to 0 at level i+1, giving a hat
                // that peaks at 1. For example, with basis 1,2,3 and a sample at 2.5, row 1 gets
                // (1.5−0.5)−(0.5−0) = 0.5.
                DenseMatrix tempBuilder = ApplyMinimumThreshold(risingEdge, 0) - ApplyMinimumThreshold(PointwiseAdd(risingEdge, -1), 0) - ApplyMinimumThreshold(fallingEdge, 0) + ApplyMinimumThreshold(PointwiseAdd(fallingEdge, -1), 0);
                
                //Exceptional Cases; start here
                tempBuilder.SetRow(0, (ApplyMinimumThreshold((DenseMatrix)(SubtractMatrixFromValue(zBasis[1], _zOut).PointwiseDivide(MathNet.Numerics.LinearAlgebra.CreateMatrix.Dense<double>(_zOut.RowCount, _zOut.ColumnCount, zBasis[1] - zBasis[0]))), 0) -
                    ApplyMinimumThreshold(PointwiseAdd((DenseMatrix)(SubtractMatrixFromValue(zBasis[1], _zOut).PointwiseDivide(MathNet.Numerics.LinearAlgebra.CreateMatrix.Dense<double>(_zOut.RowCount, _zOut.ColumnCount, zBasis[1] - zBasis[0]))), -1), 0)).Column(0).ToArray());

                // The last row is (z−z[n−2])/spacing clipped to [0,1], so it stays 1 above the top
                // level.
                DenseMatrix tempMatrix = PointwiseAdd(_zOut, (-1) * zBasis[zBasisSize - 2]);
                double lastSpacing = zBasis[zBasisSize - 1] - zBasis[zBasisSize - 2];
                tempBuilder.SetRow(tempBuilder.RowCount - 1, (ApplyMinimumThreshold((DenseMatrix)(tempMatrix.PointwiseDivide(MathNet.Numerics.LinearAlgebra.CreateMatrix.Dense<double>(tempMatrix.RowCount, tempMatrix.ColumnCount, lastSpacing))), 0) - 
                    ApplyMinimumThreshold(PointwiseAdd((DenseMatrix)(tempMatrix.PointwiseDivide(MathNet.Numerics.LinearAlgebra.CreateMatrix.Dense<double>(tempMatrix.RowCount, tempMatrix.ColumnCount, lastSpacing))), -1), 0)).Column(0).ToArray());
                //Exceptional cases; stop here

                eta = tempBuilder;
            }else{
                // With one a priori level, eta is all ones and the LST_SQR fit is the mean of the
                // log samples. For example, logs 1 and 3 give 2, which becomes e² after MLSConvol.
                eta = (DenseMatrix)MathNet.Numerics.LinearAlgebra.CreateMatrix.Dense<double>(1, zOutSize, 1);
            }
          
            return eta;
        }
    }
}
