/*
 * Command-line example. It parses a server name, a UTC time and a place, runs a blocking MLS
 * download through MLSRetrieval, then prints the profiles found and the median profile. If a
 * balloon file is given, each sample line is parsed into pressure, altitude and mixing-ratio
 * lists. These go to FPHOnMLS with the MLS median, and the balloon values on the MLS levels are
 * printed. All parsing and formatting use the invariant culture, so numbers use a dot as the
 * decimal mark whatever the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using MLSSatelliteWVMRLibrary;

namespace Example
{
    /// <summary>
    /// Finds the MLS H2O V4 profiles within 3 hours and a 5° by 10° box of a place, prints them and
    /// their median profile, and with a balloon profile file prints that profile on the MLS levels.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than four arguments the program prints usage and exits with code 2. A bad
            // value in any of the four required arguments instead throws from its Parse call.
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SERVER CENTRE_UTC LATITUDE LONGITUDE [BALLOON_FILE [EARTHDATA_USER EARTHDATA_PASSWORD]]");
                // The accepted server names are the enum member names, which are matched
                // case-sensitively by Enum.Parse below.
                Console.WriteLine("SERVER: " + string.Join(", ", Enum.GetNames<MLSRetrieval.MLSDataServer>()));
                Console.WriteLine("BALLOON_FILE: one sample a line, pressure (hPa), altitude (km) and mixing ratio (ppmv)");
                return 2;
            }
            CultureInfo invariant = CultureInfo.InvariantCulture;
            MLSRetrieval.MLSDataServer server = Enum.Parse<MLSRetrieval.MLSDataServer>(args[0]);
            // A time without a zone is taken as UTC, and a time with an offset is converted to
            // UTC. For example, 2020-04-09T14:00+02:00 becomes 12:00 UTC.
            DateTime centre = DateTime.Parse(args[1], invariant, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            double latitude = double.Parse(args[2], invariant);
            double longitude = double.Parse(args[3], invariant);
            // The path is made absolute now because the working directory is changed below, before
            // the file is read.
            string balloonFile = args.Length > 4 ? Path.GetFullPath(args[4]) : null;
            string username = null;
            SecureString password = null;
            // Credentials are used only when both are given. With exactly six arguments the lone
            // user name is ignored and both stay null.
            if (args.Length > 6)
            {
                username = args[5];
                password = new SecureString();
                foreach (char c in args[6]) { password.AppendChar(c); }
            }
            // FPHOnMLS loads the averaging kernel files from the working directory; they ship beside this program.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            MLSRetrieval retrieval = new MLSRetrieval();
            retrieval.SetProgress = percent => Console.WriteLine("Progress: " + percent + "%");
            retrieval.DownloadFinishedCallback = () => Console.WriteLine("Download finished");
            retrieval.StartMLSDownloading(centre, 3, latitude, longitude, 5, 10, MLSDataType.H2O, MLSVersion.V4, server, username, password);
            // MLSData is read only after this wait returns.
            retrieval.WaitOnMLSDownloadFinishing();

            MLSCoincidentData data = retrieval.MLSData;
            Console.WriteLine(data.MLSProfileList.Count + " profiles found:");
            foreach (MLSProfile profile in data.MLSProfileList)
            {
                Console.WriteLine(string.Format(invariant, "  {0:yyyy-MM-dd HH:mm:ss}Z  latitude {1,7:F2}  longitude {2,8:F2}", profile.ProfileDateTime, profile.Latitude, profile.Longitude));
            }
            Console.WriteLine("Median profile: pressure (hPa), median (ppmv), standard deviation (ppmv)");
            // The three median lists are indexed together, so they are expected to have the same
            // length.
            for (int i = 0; i < data.MLSMedianPressureList.Count; i++)
            {
                Console.WriteLine(string.Format(invariant, "  {0,10:G5} {1,10:F3} {2,10:F3}", data.MLSMedianPressureList[i], data.MLSMedianValueList[i], data.MLSMedianStandardDeviationList[i]));
            }

            if (balloonFile != null)
            {
                List<double> pressure = new List<double>(), altitude = new List<double>(), mixingRatio = new List<double>();
                foreach (string line in File.ReadAllLines(balloonFile))
                {
                    // A null separator array splits on any whitespace, and RemoveEmptyEntries
                    // drops the gaps left by repeated spaces.
                    string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Blank lines, lines with fewer than three fields and lines beginning with #
                    // are skipped. Fields after the third are ignored, and a # after leading
                    // spaces does not mark a comment.
                    if (fields.Length < 3 || line.StartsWith("#")) { continue; }
                    pressure.Add(double.Parse(fields[0], invariant));
                    altitude.Add(double.Parse(fields[1], invariant));
                    mixingRatio.Add(double.Parse(fields[2], invariant));
                }
                FPHOnMLS fphOnMLS = new FPHOnMLS(data.MLSMedianValueList, data.MLSMedianPressureList, latitude, longitude, mixingRatio, pressure, altitude, null, MLSVersion.V4);
                Console.WriteLine("FPH on MLS, " + fphOnMLS.FPHAscentDescentMode + ": pressure (hPa), averaging kernel (ppmv), least squares (ppmv)");
                for (int i = 0; i < fphOnMLS.FPHOnMLSPressureValues.Count; i++)
                {
                    Console.WriteLine(string.Format(invariant, "  {0,10:G5} {1,10:F3} {2,10:F3}", fphOnMLS.FPHOnMLSPressureValues[i], fphOnMLS.FPHOnMLSWVMRAKValues[i], fphOnMLS.FPHOnMLSWVMRLSValues[i]));
                }
            }
            return 0;
        }
    }
}
