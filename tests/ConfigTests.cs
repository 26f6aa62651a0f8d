/*
 * Checks that values written through ConfigCorewrap outlive a Dispose and are read back from the
 * process's settings file, together with a line appended to that file by hand, and how missing or
 * non-numeric values fall back to defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using ConfigLib;
using Xunit;

namespace VideoToolset.Tests
{
    /// <summary>
    /// The tests that use the process's settings file run one at a time.
    /// </summary>
    [CollectionDefinition("Settings")]
    public class SettingsCollection
    {
    }

    [Collection("Settings")]
    public class ConfigTests
    {
        [Fact]
        public void SettingsAreKeptInTheFileAcrossLoads()
        {
            // A fresh key per run keeps entries left in the shared file by earlier runs from
            // matching.
            var key = "Test" + Guid.NewGuid().ToString("N");
            ConfigCorewrap._CfgSet(key, "a=b");
            ConfigCorewrap._CfgSet(key + "Int", 42);
            // Disposing before the append means the reads below must pick up the hand-written line
            // from the file.
            ConfigCorewrap.Dispose();
            // The file sits beside the test binaries, named after the process, with one key=value
            // pair per line.
            File.AppendAllLines(Path.Combine(AppContext.BaseDirectory, Process.GetCurrentProcess().ProcessName + ".cfg"), new[] { key + "Written=17" });

            Assert.Equal("a=b", ConfigCorewrap._CfgGet(key));
            Assert.Equal(42, ConfigCorewrap._CfgGetInt(key + "Int"));
            Assert.Equal(17, ConfigCorewrap._CfgGetInt(key + "Written", 5));
            // The stored value "a=b" is not an integer, so the given default 5 is expected.
            Assert.Equal(5, ConfigCorewrap._CfgGetInt(key, 5));
            Assert.Equal("", ConfigCorewrap._CfgGet(key + "Missing"));
            Assert.Null(ConfigCorewrap._CfgGet(key + "Missing", null));
            // With a null default, a missing integer setting is expected to read as 0.
            Assert.Equal(0, ConfigCorewrap._CfgGetInt(key + "Missing", null));
        }
    }
}
