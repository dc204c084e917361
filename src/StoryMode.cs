using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Story text -> scene table for the video pipeline.
    public static class StoryMode
    {
        public static Dictionary<string, object> McpDef() { throw new NotImplementedException(); }
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static string Run(string story, string project, bool autoStart, string vaultDir, Dictionary<string, object> cfg, Action<string> progress, out string err) { throw new NotImplementedException(); }  // table file or null
    }
}
