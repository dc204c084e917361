using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Google Takeout import (ZIP files or one unpacked folder); progress may be null.
    public static class TakeoutImport
    {
        public static string Run(string[] paths, string vault, Action<string> progress) { throw new NotImplementedException(); }
    }
}
