/*
 * MLSAveragingKernel reads an averaging kernel text file into a list of pressure levels and one
 * row of values per level. ToMatrix copies those rows into a DenseMatrix. LoadKernel must run
 * first: on a fresh instance ToMatrix fails because there is no row 0. Each load clears earlier
 * contents, and the row-length and row-count checks leave the matrix square.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace MLSSatelliteWVMRLibrary
{
    public class MLSAveragingKernel
    {
        /// <summary>
        /// Pressure levels of the kernel
        /// </summary>
        private List<double> pressureLevels;
        public List<double> PressureLevels { get { return pressureLevels; } }

        /// <summary>
        /// Kernel rows, one per pressure level
        /// </summary>
        private List<List<double>> kernelData; 
        /// <summary>
        /// This returns the stored row list itself, so changing it through the indexer changes the
        /// kernel.
        /// </summary>
        public List<double> this[int pressureIndex] { get { return this.kernelData[pressureIndex]; } }

        public MLSAveragingKernel()
        {
            this.pressureLevels = new List<double>();
            this.kernelData = new List<List<double>>();
        }

        public DenseMatrix ToMatrix()
        {
            // Dimensions come from the row count and the length of row 0; LoadKernel has already
            // made every row the same length as the level count.
            DenseMatrix output = new DenseMatrix(kernelData.Count, kernelData[0].Count);
            for(int i=0;i<kernelData.Count;i++)
            {
                for(int j=0;j<kernelData[0].Count;j++)
                {
                    output[i, j] = kernelData[i][j];
                }
            }
            return output;
        }

        public void LoadKernel(string filename)
        {
            char[] sep = { ' ' } ;
            FileInfo fi = new FileInfo(filename);
            if (!fi.Exists) { throw new Exception("Averaging kernel file does not exist: " + filename); }
            using StreamReader sr = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
            // Assumed layout: seven header lines, then a line of exactly three tokens whose second
            // is the level count, then one more skipped line.
            for (int i = 0; i < 7; i++) { sr.ReadLine(); }
            string[] levelCountTokens = sr.ReadLine().Split(sep, StringSplitOptions.RemoveEmptyEntries);
            if(levelCountTokens.Length!=3) { throw new Exception("Unexpected kernel format while reading number of pressure levels in: "+filename); }
            double numlines = double.Parse(levelCountTokens[1]);
            sr.ReadLine();
            // For example, 55 levels need Ceiling(55/6) = 10 lines, and each kernel row below
            // spans the same 10 lines.
            int tlines = (int)Math.Ceiling(numlines / 6); //Determine how many lines it will take to read in all the pressure levels, as there are 6 columns per line in the file
            this.pressureLevels.Clear();
            this.kernelData.Clear();
            for (int i = 0; i < tlines; i++)
            {
                string[] spress = sr.ReadLine().Split(sep,StringSplitOptions.RemoveEmptyEntries);
                // Every token on these lines becomes a level.
                for(int j=0; j<spress.Length; j++) { this.pressureLevels.Add(double.Parse(spress[j])); }
            }
            sr.ReadLine(); //Skip 3 lines to get to the actual data
            sr.ReadLine();
            sr.ReadLine();
            // Blank lines between rows are skipped; each row is rebuilt from tlines consecutive
            // lines.
            while (!sr.EndOfStream)
            {
                string[] aline = sr.ReadLine().Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (aline.Length == 0) { continue; }
                List<double> nextrowlist = new List<double>();
                for (int i = 0; i < tlines; i++)
                {
                    for (int j = 0; j < aline.Length; j++) { nextrowlist.Add(double.Parse(aline[j])); }
                    // The next line is read only between pieces, so the last piece does not use up
                    // the first line of the next row.
                    if (i < tlines - 1) { aline = sr.ReadLine().Split(sep, StringSplitOptions.RemoveEmptyEntries); }
                }
                if (nextrowlist.Count != numlines) { throw new Exception("Invalid averaging kernel row size of " + nextrowlist.Count + " in: " + filename); }
                this.kernelData.Add(nextrowlist);
            }
            // The row count must equal the level count, as each row must equal it in length, so
            // the kernel is square.
            if (this.kernelData.Count!=numlines) { throw new Exception("Invalid number of kernel rows ("+this.kernelData.Count+") in:" + filename); }
            sr.Close();
        }
    }
}
