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
            // HKEY_CLASSES_ROOT (iTunes counts as installed by a key there) is machine-wide unless
            // this is set before the registry is first used.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public static void Init()
        {
        }
    }
}
