/*
 * Runs MLSRetrieval end to end against the server folders named by NASA_SERVERS_DATA. Each test
 * first writes synthetic swaths there, either as HDF-EOS5 files or as OPeNDAP catalogs with ASCII
 * answers. It then starts a download, waits for it, and checks the profiles kept, the per-level
 * median and the errors reported. Errors from ReportError collect in a list that most tests
 * require to stay empty. The Earthdata test uses the shared CookieAwareWebClient instance, so its
 * cookies persist from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using MLSSatelliteWVMRLibrary.MLSDownload;
using Xunit;

namespace MLSSatelliteWVMRLibrary.Tests
{
    /// <summary>
    /// Retrieval through the stand-in of NASA's servers: run through stubs/NasaServers/offline.sh,
    /// which names the stand-in's data folder in NASA_SERVERS_DATA. The downloaders cache OPeNDAP
    /// catalogs and .he5 files for the whole run, so each test publishes under a year of its own.
    /// </summary>
    public class RetrievalTests
    {
        /// <summary>
        /// Read on each access, so a missing variable only raises at the first publish, with the
        /// instruction in the message.
        /// </summary>
        private static string Data => Environment.GetEnvironmentVariable("NASA_SERVERS_DATA")
            ?? throw new Exception("Run the tests through stubs/NasaServers/offline.sh");

        /// <summary>
        /// xUnit builds a new instance for each test, so errors never carry over from one test to
        /// another.
        /// </summary>
        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// Each error is stored as "s: f", and status messages are discarded.
        /// </summary>
        private MLSRetrieval NewRetrieval() => new MLSRetrieval { ReportError = (s, f) => errors.Add(s + ": " + f), ReportStatusMessage = m => { } };

        private static SecureString Password()
        {
            SecureString password = new SecureString();
            // SecureString takes characters one at a time; this password is the one accepted by
            // the sign-in test, which contrasts it with an empty SecureString.
            foreach (char c in "secret") { password.AppendChar(c); }
            return password;
        }

        private MLSRetrieval Retrieve(DateTime start, DateTime end, double lat, double lon, MLSRetrieval.MLSDataServer server,
            string username = null, SecureString password = null, MLSDataType dataType = MLSDataType.H2O)
        {
            MLSRetrieval retrieval = NewRetrieval();
            // With the two fives as the box, a profile 5° from the centre is kept and one 6° away
            // is dropped, as the screening test shows; the version is always V4 here.
            retrieval.StartMLSDownloading(start, end, lat, lon, 5, 5, dataType, MLSVersion.V4, server, username, password);
            // Blocks until the download has ended, after which the finished flag must already be
            // set.
            retrieval.WaitOnMLSDownloadFinishing();
            Assert.True(retrieval.IsMLSDownloadingFinished());
            return retrieval;
        }

        /// <summary>
        /// For example, 1 May 2012 is day 122 of a leap year and gives
        /// "MLS-Aura_L2GP-H2O_v04-23-c01_2012d122.he5".
        /// </summary>
        private static string FileName(DateTime day, string type = "H2O") => "MLS-Aura_L2GP-" + type + "_v04-23-c01_" + day.Year + "d" + day.DayOfYear.ToString("d3") + ".he5";

        private static void PublishAVDC(DateTime day, Swath swath, string type = "H2O")
        {
            // AVDC files sit under one folder per product and year.
            string folder = Path.Combine(Data, "avdc.gsfc.nasa.gov/pub/data/satellite/Aura/MLS/V04/L2GP/" + type, day.Year.ToString());
            Directory.CreateDirectory(folder);
            swath.WriteHe5(Path.Combine(folder, FileName(day, type)), type);
        }

        private static void PublishOPeNDAP(string host, string directory, params (DateTime day, Swath swath)[] days)
        {
            // The year folder comes from the first day only, so every day passed in must fall in
            // that same year.
            string yearDirectory = directory + "/HDF-EOS5/Aura_MLS_Level2/ML2H2O.004/" + days[0].day.Year + "/";
            StringBuilder catalog = new StringBuilder("<?xml version=\"1.0\"?>\n<thredds:catalog xmlns:thredds=\"http://www.unidata.ucar.edu/namespaces/thredds/InvCatalog/v1.0\">\n" +
                "<thredds:dataset name=\"year\" ID=\"" + yearDirectory + "\">\n");
            foreach ((DateTime day, Swath swath) in days)
            {
                // Each dataset ID is the full path of its file, which the retrieval reads to find
                // the ASCII answer.
                catalog.Append("<thredds:dataset name=\"" + FileName(day) + "\" ID=\"" + yearDirectory + FileName(day) + "\"/>\n");
                // Concatenated rather than combined because yearDirectory begins with "/".
                // Path.Combine would treat it as rooted and drop the data folder.
                swath.WriteAscii(Path.Combine(Data, host) + yearDirectory + FileName(day) + ".ascii");
            }
            File.WriteAllText(Path.Combine(Data, host) + yearDirectory + "catalog.xml", catalog + "</thredds:dataset>\n</thredds:catalog>\n");
        }

        /// <summary>Five profiles at 1–5 ppmv: three in the box and window, one far off, one a day later.</summary>
        private static Swath NearAndFar(DateTime time)
        {
            // Profiles 0 to 2 stay at 40°N, 105°W at the given time. Profile 3 moves to 40°S,
            // outside any 5° box, and profile 4 moves 86400 s, one day, outside a ±2 h window.
            Swath swath = new Swath(5, time, 40, -105);
            swath.Latitude[3] = -40;
            swath.Time[4] += 86400;
            return swath;
        }

        private static void AssertMedianOfTheThreeNearProfiles(MLSRetrieval retrieval)
        {
            Assert.Equal(3, retrieval.MLSData.MLSProfileList.Count);
            List<double> median = retrieval.MLSData.MLSMedianValueList;
            Assert.Equal(55, median.Count);
            Assert.Equal(Swath.Grid, retrieval.MLSData.MLSMedianPressureList, (a, b) => Math.Abs(a - b) < 0.01);
            Assert.True(double.IsNaN(median[0]));       // 1000 hPa is outside the H2O levels
            // The near profiles hold 1, 2 and 3 ppmv. Their median is 2, and their sample standard
            // deviation is √((1 + 0 + 1)/2) = 1.
            Assert.Equal(2, median[10], 4);
            // At level 20 only profiles 0 and 1 remain, so the median is (1 + 2)/2 = 1.5.
            Assert.Equal(1.5, median[20], 4);           // profile 3 is flagged or missing at this level
            Assert.Equal(1, retrieval.MLSData.MLSMedianStandardDeviationList[10], 4);
        }

        [Fact]
        public void AVDCServerGivesTheProfilesNearbyAndTheirMedian()
        {
            DateTime time = new DateTime(2012, 5, 1, 6, 0, 0, DateTimeKind.Utc);
            Swath swath = NearAndFar(time);
            // A negative precision marks level 20 of profile 2 as unusable.
            swath.Precision[2, 20] = -1;
            PublishAVDC(time, swath);

            // The window is ±2 h around the swath, and the centre is 1° north and east of it,
            // inside the box.
            AssertMedianOfTheThreeNearProfiles(Retrieve(time.AddHours(-2), time.AddHours(2), 41, -104, MLSRetrieval.MLSDataServer.avdcHDF5));

            // SO2 comes in ppbv: 1e-6 mole fraction is 1000 ppbv.
            PublishAVDC(time, new Swath(1, time, 40, -105), "SO2");
            MLSRetrieval so2 = Retrieve(time, time, 40, -105, MLSRetrieval.MLSDataServer.avdcHDF5, dataType: MLSDataType.SO2);
            Assert.Equal(1000, so2.MLSData.MLSProfileList.Single().ValueList[10], 4);
            Assert.Empty(errors);
        }

        [Fact]
        public void OPeNDAPServersGiveTheProfilesNearbyAndLeaveFillValuesOut()
        {
            DateTime time = new DateTime(2013, 7, 2, 18, 0, 0, DateTimeKind.Utc);
            Swath swath = NearAndFar(time);
            // A fill value at profile 2, level 20 must come out as NaN rather than as a number.
            swath.Value[2, 20] = -999.99f;
            // The same swath is published on both hosts, each under its own OPeNDAP root.
            PublishOPeNDAP("acdisc.gsfc.nasa.gov", "/opendap", (time, swath));
            PublishOPeNDAP("acdisc.sci.gsfc.nasa.gov", "/opendap/hyrax", (time, swath));

            foreach (MLSRetrieval.MLSDataServer server in new[] { MLSRetrieval.MLSDataServer.acdiscOPeNDAP, MLSRetrieval.MLSDataServer.acdiscsciOPeNDAP })
            {
                MLSRetrieval retrieval = Retrieve(time.AddHours(-2), time.AddHours(2), 41, -104, server);
                AssertMedianOfTheThreeNearProfiles(retrieval);
                Assert.True(double.IsNaN(retrieval.MLSData.MLSProfileList[2].ValueList[20]));
            }
            Assert.Empty(errors);
        }

        [Fact]
        public void NearRealTimeServerGivesTheProfilesOfEveryFileOfTheDay()
        {
            // The near-real-time folder is keyed by the current date, so the files are written for
            // today. The two files hold three profiles: two at 40°N and one at 42°N, 103°W.
            DateTime today = DateTime.UtcNow.Date;
            string folder = Path.Combine(Data, "discnrt1.gesdisc.eosdis.nasa.gov/data/Aura_MLS_NRT/ML2H2O_NRT.003", today.Year.ToString(), today.DayOfYear.ToString("d3"));
            Directory.CreateDirectory(folder);
            new Swath(2, today.AddHours(3), 40, -105).WriteHe5(Path.Combine(folder, "MLS-Aura_L2GP-H2O_v05-01-c01_NRT_a.he5"));
            new Swath(1, today.AddHours(4), 42, -103).WriteHe5(Path.Combine(folder, "MLS-Aura_L2GP-H2O_v05-01-c01_NRT_b.he5"));

            // This server is the only one given a username and password.
            MLSRetrieval retrieval = Retrieve(today, today.AddHours(23), 41, -104, MLSRetrieval.MLSDataServer.nearRealTime, "user", Password());

            Assert.Empty(errors);
            // Profiles from both files of the day must be kept, in file order.
            Assert.Equal(new[] { 40.0, 40, 42 }, retrieval.MLSData.MLSProfileList.Select(p => p.Latitude));
            Assert.All(retrieval.MLSData.MLSProfileList, p => Assert.False(p.AreDataFinal));
            Assert.All(retrieval.MLSData.MLSMedianValueList, v => Assert.True(double.IsNaN(v)));
        }

        [Fact]
        public void RetrievalFetchesEveryDayOfTheWindowAndCallsBackOnceTheMedianIsSet()
        {
            DateTime first = new DateTime(2014, 3, 1, 22, 0, 0, DateTimeKind.Utc);
            // Late holds one profile at 22:00 on 1 March. Early holds two profiles at 01:00 on 2
            // March, and the second of these is moved to 03:00.
            Swath late = new Swath(1, first, 40, -105);
            Swath early = new Swath(2, first.AddHours(3), 40, -105);
            early.Time[1] += 7200;   // past the window
            // Published as two daily files, so all profiles are seen only if the retrieval fetches
            // both days.
            PublishOPeNDAP("acdisc.gsfc.nasa.gov", "/opendap", (first, late), (first.AddDays(1), early));

            MLSRetrieval retrieval = NewRetrieval();
            int medianLevelsAtCallback = -1;
            List<int> progress = new List<int>();
            // Records how many median levels exist when the callback runs; 55 shows the median was
            // filled before the call.
            retrieval.DownloadFinishedCallback = () => medianLevelsAtCallback = retrieval.MLSData.MLSMedianValueList.Count;
            retrieval.SetProgress = progress.Add;
            // This overload takes a centre time and a half-width in hours. Here 00:00 on 2 March ±
            // 2.5 h gives 21:30 to 02:30.
            retrieval.StartMLSDownloading(first.AddHours(2), 2.5, 40, -105, 1, 1, MLSDataType.H2O, MLSVersion.V4, MLSRetrieval.MLSDataServer.acdiscOPeNDAP, null, null);
            retrieval.WaitOnMLSDownloadFinishing();

            Assert.Empty(errors);
            Assert.Equal(first.AddHours(-0.5), retrieval.MLSData.StartDateTime);
            Assert.Equal(first.AddHours(4.5), retrieval.MLSData.EndDateTime);
            // The 22:00 and 01:00 profiles are kept, and the one at 03:00 falls outside the
            // window.
            Assert.Equal(new[] { first, first.AddHours(3) }, retrieval.MLSData.MLSProfileList.Select(p => p.ProfileDateTime));
            Assert.Equal(55, medianLevelsAtCallback);
            Assert.Equal(100, progress.Last());

            // An unknown version must be rejected by an exception at start, not through
            // ReportError.
            Assert.Throws<Exception>(() => retrieval.StartMLSDownloading(first, 1, 40, -105, 1, 1, MLSDataType.H2O, MLSVersion.UNKNOWN, MLSRetrieval.MLSDataServer.acdiscOPeNDAP, null, null));
        }

        [Fact]
        public void RetrievalReportsBadRequestsAndMissingData()
        {
            DateTime time = new DateTime(2015, 8, 8, 12, 0, 0, DateTimeKind.Utc);
            Swath shortSwath = new Swath(1, time, 40, -105);
            // Pressure is cut to 54 levels while the values keep 55. The mismatch must be reported
            // with "(54)" and followed by a no-data error.
            shortSwath.Pressure = shortSwath.Pressure.Take(54).ToArray();
            PublishOPeNDAP("acdisc.gsfc.nasa.gov", "/opendap", (time, shortSwath));

            MLSRetrieval retrieval = Retrieve(time.AddHours(-1), time.AddHours(1), 40, -105, MLSRetrieval.MLSDataServer.acdiscOPeNDAP);
            Assert.Empty(retrieval.MLSData.MLSProfileList);
            Assert.Contains("(54)", errors[0]);
            Assert.StartsWith("No MLS data found", errors.Last());

            errors.Clear();
            // A start time of Local kind must be refused with exactly one error mentioning
            // "local", and nothing is downloaded.
            retrieval = Retrieve(new DateTime(2015, 1, 1, 0, 0, 0, DateTimeKind.Local), time, 40, -105, MLSRetrieval.MLSDataServer.acdiscOPeNDAP);
            Assert.Empty(retrieval.MLSData.MLSProfileList);
            Assert.Contains("local", Assert.Single(errors));
        }

        [Fact]
        public void FactoryScreensStatusQualityConvergenceBoxAndLevels()
        {
            DateTime time = new DateTime(2016, 2, 2, 12, 0, 0, DateTimeKind.Utc);
            // Eight profiles hold 1 to 8 ppmv, and each edit below affects one of them.
            Swath swath = new Swath(8, time, 40, -105);
            swath.Status[1] = 3;
            swath.Quality[2] = 1.45;         // V4 H2O quality must be above 1.45
            swath.Convergence[3] = 2;        // and convergence below 2
            swath.Latitude[4] = 45;          // exactly 5° away: kept
            swath.Longitude[5] = -111;       // 6° away: dropped
            swath.Value[6, 30] = 3.5e-6f;
            swath.Precision[6, 30] = -1e-7f;
            PublishOPeNDAP("acdisc.gsfc.nasa.gov", "/opendap", (time, swath));

            // A zero-width window at the swath time, centred on its position.
            List<MLSProfile> profiles = Retrieve(time, time, 40, -105, MLSRetrieval.MLSDataServer.acdiscOPeNDAP).MLSData.MLSProfileList;

            // The survivors are profile 0 (1), profile 4 at the box edge (5), profile 6 (7) and
            // profile 7 (8). The edited status, quality, convergence and longitude remove 2, 3, 4
            // and 6.
            Assert.Equal(new[] { 1.0, 5, 7, 8 }, profiles.Select(p => Math.Round(p.ValueList[10], 4)));
            // profiles[2] is swath profile 6. Its negative precision at level 30 keeps the value,
            // converted to 3.5 ppmv, but clears the flag, so a true flag marks a usable level.
            Assert.Equal(3.5, profiles[2].ValueList[30], 4);
            Assert.False(profiles[2].FlagList[30]);
            // H2O levels from 0.002 to 317 hPa pass, so the first six (1000 to 383 hPa) are flagged.
            Assert.Equal(Enumerable.Range(0, 55).Select(i => i >= 6), profiles[0].FlagList);
        }

        [Fact]
        public void EarthdataSignInThrowsWhenRefusedAndIsTriedAgainOnTheNextCall()
        {
            // An empty password must make the sign-in throw; the cookie count after this refusal
            // is the baseline.
            Assert.Throws<Exception>(() => CookieAwareWebClient.Instance.LogIntoNASAEarthdataIfNecessary("user", new SecureString()));
            int cookiesOfTheRefusedSignIn = CookieAwareWebClient.Instance.NumCookies;

            // The correct password then succeeds on the same instance and adds cookies, so a
            // refusal does not block a later attempt.
            CookieAwareWebClient.Instance.LogIntoNASAEarthdataIfNecessary("user", Password());
            Assert.True(CookieAwareWebClient.Instance.NumCookies > cookiesOfTheRefusedSignIn);
        }
    }
}
