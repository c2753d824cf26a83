/*
 * Checks CommonUtils.CheckLicense by writing trial licence files with chosen dates and reading the
 * static flags it sets on CommonUtils and MainWindow, and checks that Encrypt gives the same
 * request key for the same input.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace UDS_FLASHER.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Writes a trial licence file whose first and last run lie the given days from today.
        /// </summary>
        internal static void WriteTrial(int firstRunDays, int lastRunDays)
        {
            // The file holds "0", the first-run date and the last-run date in invariant yyyy-MM-dd
            // form, then an empty line; the directory is created first so this works when no
            // licence was ever written.
            Directory.CreateDirectory(Path.GetDirectoryName(CommonUtils.LicenseFilePath));
            File.WriteAllLines(CommonUtils.LicenseFilePath, new[]
            {
                "0",
                DateTime.Today.AddDays(firstRunDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.Today.AddDays(lastRunDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ""
            });
        }

        [Fact]
        public void FreshTrialStartsToday()
        {
            // With no file present, CheckLicense starts a trial and writes the file.
            File.Delete(CommonUtils.LicenseFilePath);
            CommonUtils.CheckLicense();

            Assert.True(CommonUtils.IsTrailVersionActive);
            Assert.False(CommonUtils.IsFullVersionActive);
            Assert.False(MainWindow.IsLicense_Blocked);
            Assert.Equal("0", MainWindow.License_type);
            Assert.True(File.Exists(CommonUtils.LicenseFilePath));
        }

        /// <summary>
        /// Tampering means first run 2 days ago but last run tomorrow: the licence is blocked while
        /// the trial flag stays set; expired means TRIAL_DAYS + 1 days since first run, which is
        /// blocked and expired.
        /// </summary>
        [Theory]
        [InlineData(-CommonUtils.TRIAL_DAYS, -1, true, false, false)]     // last day of the trial
        [InlineData(-CommonUtils.TRIAL_DAYS - 1, 0, false, true, true)]   // expired
        [InlineData(-2, 1, true, true, false)]                            // date tampered
        public void TrialStateFollowsTheDates(int firstRunDays, int lastRunDays, bool trialActive, bool blocked, bool expired)
        {
            WriteTrial(firstRunDays, lastRunDays);
            CommonUtils.CheckLicense();
            // The outcome lives in static flags, so the file can be deleted at once and later
            // tests start without it.
            File.Delete(CommonUtils.LicenseFilePath);

            Assert.Equal(trialActive, CommonUtils.IsTrailVersionActive);
            Assert.Equal(blocked, MainWindow.IsLicense_Blocked);
            Assert.Equal(expired, MainWindow.IsLicenseExp_b);
        }

        [Fact]
        public void RequestKeyIsFixedForTheSameMachine()
        {
            // The same input twice gives the same key, and changing one part gives a different
            // one.
            string key = CommonUtils.Encrypt("SERIAL" + "SDU" + "CPU" + "BOARD");

            Assert.Equal(key, CommonUtils.Encrypt("SERIAL" + "SDU" + "CPU" + "BOARD"));
            Assert.NotEqual(key, CommonUtils.Encrypt("SERIAL" + "SDU" + "CPU" + "BOARD2"));
        }
    }
}
