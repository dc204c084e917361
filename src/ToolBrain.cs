using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // A chat turn with tool calling (--tool-test). trace collects the names of the tools used.
    public static class ToolBrain
    {
        public static string Run(string brain, string key, string model, string system, List<string[]> history, string vault, Dictionary<string, object> cfg, List<string> trace, out string err) { throw new NotImplementedException(); }
    }
}
