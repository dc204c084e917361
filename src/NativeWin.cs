/*
 * Declares Win32 P/Invoke calls for locking the workstation, sleeping or hibernating the machine,
 * and marking the process DPI-aware.
 */
using System.Runtime.InteropServices;

namespace ZenvaTra
{
    /// <summary>Windows helpers: lock the workstation, suspend/hibernate, DPI awareness.</summary>
    internal static class NativeWin
    {
        [DllImport("user32.dll", EntryPoint = "LockWorkStation")]
        public static extern bool LockWorkStation();

        /// <summary>
        /// SetLastError lets callers read the Win32 error after a false return.
        /// </summary>
        [DllImport("powrprof.dll", EntryPoint = "SetSuspendState", SetLastError = true)]
        public static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        public static extern bool SetProcessDPIAware();
    }
}
