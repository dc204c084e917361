using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // QR code as a px-by-px bitmap.
    public static class QrCode
    {
        public static Bitmap Render(string text, int px) { throw new NotImplementedException(); }
    }
}
