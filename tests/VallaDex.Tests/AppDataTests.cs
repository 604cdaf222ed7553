/*
 * Tests that AppData stores its list of scanner-name and COM-port pairs to a settings file and
 * reads it back, and that Load reports failure when no file exists. xUnit builds a new instance
 * per test, so the constructor and Dispose bracket each test: they point XDG_CONFIG_HOME at a
 * fresh random folder, then restore the earlier value and delete the folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VallaDex.Tests
{
    /// <summary>
    /// The application-data folder follows XDG_CONFIG_HOME under Mono, so each test gets its own
    /// temporary folder and no real settings file is touched.
    /// </summary>
    public class AppDataTests : IDisposable
    {
        /// <summary>
        /// A random name keeps tests apart; the folder is not created here, and the round-trip test
        /// finds Store's files under it.
        /// </summary>
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so this reads the value before it is
        /// replaced; it is null when the variable was unset, and setting null later removes it
        /// again.
        /// </summary>
        private readonly string _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public AppDataTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
            // The Load-only test never writes, so its folder may not exist, and Directory.Delete
            // would throw on it.
            if (Directory.Exists(_configHome))
            {
                Directory.Delete(_configHome, true);
            }
        }

        [Fact]
        public void StoreThenLoadGivesBackTheSameScannerPortPairs()
        {
            AppData stored = new AppData();
            stored.kdcBLESettingsList.Add(new KDCBLESettings() { DeviceName = "Scanner A", ComPort = "COM3" });
            stored.kdcBLESettingsList.Add(new KDCBLESettings() { DeviceName = "Scanner B", ComPort = "COM12" });
            Assert.True(stored.Store());
            // Shows the file went under the temporary folder and not under the real settings
            // location.
            Assert.NotEmpty(Directory.GetFiles(_configHome, "*", SearchOption.AllDirectories));

            AppData loaded = new AppData();
            Assert.True(loaded.Load());
            // Assert.Equal compares the sequences item by item, so the pairs must come back in the
            // order they were added.
            Assert.Equal(new[] { "Scanner A - COM3", "Scanner B - COM12" },
                loaded.kdcBLESettingsList.Select(s => s.DeviceName + " - " + s.ComPort));
        }

        [Fact]
        public void LoadWithoutFileReturnsFalseAndLeavesTheListEmpty()
        {
            AppData appData = new AppData();

            Assert.False(appData.Load());
            Assert.Empty(appData.kdcBLESettingsList);
        }
    }
}
