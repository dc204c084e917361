using System.Runtime.InteropServices;

namespace ZenvaTra
{
    // For GetLastInputInfo (MobileServer.cs).
    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        /// <summary>
        /// The caller sets this to the struct size, 8 bytes, before the call.
        /// </summary>
        public uint cbSize;
        public uint dwTime;
    }
}
