using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Claude subscription through the Claude Code CLI.
    public static class SpiritClaudeAbo
    {
        public static bool Angemeldet(string vault) { throw new NotImplementedException(); }
        public static string Exe(string vault) { throw new NotImplementedException(); }     // path or null
        public static string Run(string vault, string system, List<string[]> msgs, out string err) { throw new NotImplementedException(); }
    }
}
