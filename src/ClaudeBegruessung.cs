using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Extra text for the MCP "initialize" instructions. Called without try: must never throw.
    public static class ClaudeBegruessung
    {
        public static string Zusatz(string vaultDir) { throw new NotImplementedException(); }
    }
}
