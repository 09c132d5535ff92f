using System;

namespace JalvaRia.Common
{
    public static class OSDetails
    {
        /// <summary>
        /// Short name of the operating system version, sent to the servers in the client identifier.
        /// </summary>
        public static string GetOSPlatformIdentifier()
        {
            Version v = Environment.OSVersion.Version;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Environment.OSVersion.Platform + v.ToString(2);
            if (v.Major == 6 && v.Minor == 1)
                return "Win7";
            if (v.Major == 6 && v.Minor == 2)
                return "Win8";
            if (v.Major == 6 && v.Minor == 3)
                return "Win8.1";
            return "Win" + v.ToString(2);
        }
    }
}
