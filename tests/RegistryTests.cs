/*
 * Checks that RegistryManager and RegistryHelper keep values in a hive chosen by whether the
 * process runs as admin. Missing values should read as null or DateTime.MinValue, and each call
 * should be logged. The tests write real registry values, so those that need a clean start delete
 * their value first.
 */
using System;
using System.IO;
using Microsoft.Win32;
using NLog;
using Xunit;

namespace GalbeNor.Tests
{
    public class RegistryTests
    {
        /// <summary>
        /// Deletes a value from both hives, so a test starts as if it was never saved.
        /// </summary>
        private static void Forget(string name)
        {
            // Both hives are cleared, because a value left in either could be read back by a later
            // load.
            foreach (var isAdminMode in new[] { true, false })
            {
                using (var key = RegistryHelper.GetRegistryKey(isAdminMode, writable: true))
                {
                    // Passing false makes the delete do nothing when the value is absent, instead
                    // of throwing.
                    key.DeleteValue(name, false);
                }
            }
        }

        [Fact]
        public void PathsAreSavedInTheAdminsHiveAndReadBack()
        {
            // IsAdmin is expected to be true only for the root user, and that decides which hive
            // is checked below.
            Assert.Equal(Environment.UserName == "root", AppHelper.IsAdmin());
            new RegistryManager().SavePaths("/opt/convert", "/opt/view");

            var manager = new RegistryManager();
            Assert.Equal("/opt/convert", manager.GetConverterPath());
            Assert.Equal("/opt/view", manager.GetExecutablePath());
            var hive = AppHelper.IsAdmin() ? Registry.LocalMachine : Registry.CurrentUser;
            // Reads straight from the hive, which shows where SavePaths stored the value, not just
            // that the manager can read it back.
            using (var key = hive.OpenSubKey(@"SOFTWARE\CyriVel\Excel"))
            {
                Assert.Equal("/opt/convert", key.GetValue("ConverterPath"));
            }
        }

        [Fact]
        public void LastUpdateCheckIsMinValueUntilSavedThenReadsBack()
        {
            Forget("LastUpdateCheck");
            Assert.Equal(DateTime.MinValue, new RegistryManager().LoadLastUpdateCheck());

            var checkedAt = new DateTime(2024, 3, 5, 14, 30, 0, DateTimeKind.Local);
            new RegistryManager().SaveLastUpdateCheck(checkedAt);
            // A local time saved this way is expected to come back equal.
            Assert.Equal(checkedAt, new RegistryManager().LoadLastUpdateCheck());
        }

        [Fact]
        public void RegistryCallsAreLoggedToTheLogFile()
        {
            RegistryHelper.SaveString("LoggedValue", "not a date", true);
            RegistryHelper.LoadDateTime("LoggedValue", true);
            // Saving null is expected to fail and be logged as an error carrying
            // ArgumentNullException.
            RegistryHelper.SaveString("LoggedValue", null, true);

            // Flushing first makes buffered log lines reach the file before it is read.
            LogManager.Flush();
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "GalbeNor.log");
            // FileShare.ReadWrite lets the file be opened while the logger may still hold it for
            // writing.
            using (var reader = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                var log = reader.ReadToEnd();
                Assert.Contains("INFO Successfully saved string to registry. Key: LoggedValue, Value: not a date", log);
                Assert.Contains("WARN Failed to parse DateTime from registry. Key: LoggedValue, Value: not a date", log);
                Assert.Contains("ERROR Failed to save string to registry. Key: LoggedValue System.ArgumentNullException", log);
            }
        }

        [Fact]
        public void EachHiveKeepsItsOwnValueAndAMissingOneReadsAsNothing()
        {
            Forget("HiveValue");
            Assert.Null(RegistryHelper.LoadString("HiveValue", false));
            // The true flag reads the admin hive, and a missing value there gives
            // DateTime.MinValue rather than an exception.
            Assert.Equal(DateTime.MinValue, RegistryHelper.LoadDateTime("HiveValue", true));

            RegistryHelper.SaveString("HiveValue", "machine", true);
            RegistryHelper.SaveString("HiveValue", "user", false);
            // The same name holds different values in the two hives, and the flag picks which one
            // is read.
            Assert.Equal("machine", RegistryHelper.LoadString("HiveValue", true));
            Assert.Equal("user", RegistryHelper.LoadString("HiveValue", false));
        }
    }
}
