using System;
using System.IO;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Gives the tests their own registry and application-data folders (Mono reads both from the
    /// environment), so they never touch the user's settings.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests." + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        public static void Init()
        {
        }
    }
}
