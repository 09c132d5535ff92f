/*
 * Declares a native entry point in librsync.dll that takes signature, original and delta file
 * paths and an error string by reference, along with three int result constants.
 */
using System.Runtime.InteropServices;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    public class LibRsync
    {
        [DllImport("librsync.dll")]
        public static extern int rsGetDeltaFile(string signature_file, string original_file, string delta_file, ref string last_error);

        public static int ResultTrue = 1;
        public static int ResultFalse = 0;
        public static int ResultErr = -1;
    }
}
