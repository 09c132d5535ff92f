using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaRia.Common
{
    /// <summary>
    /// Windows calls that map the drive letter and tell the shell about changes.
    /// </summary>
    public static class Imports
    {
        public enum HChangeNotifyEventID : uint
        {
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_UPDATEIMAGE = 0x00008000,
            SHCNE_RENAMEFOLDER = 0x00020000
        }

        [Flags]
        public enum HChangeNotifyFlags : uint
        {
            SHCNF_PATHW = 0x0005,
            SHCNF_FLUSH = 0x1000
        }

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
    }
}
