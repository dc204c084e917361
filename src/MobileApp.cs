using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Embedded phone-app assets.
    public static class MobileApp
    {
        public static byte[] Face() { throw new NotImplementedException(); }   // PNG/JPEG bytes of the Spirit portrait, or null
    }
}
