using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Connects Claude Desktop (install if needed, MCP entry, greeting chat). melde(title, text) may be null.
    public static class ClaudeVerbinden
    {
        public static string Start(string vault, Action<string, string> melde) { throw new NotImplementedException(); }
    }
}
