using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Task hand-off folder (drive_handoff_dir). List entries are {status, text, path, time}.
    public static class TaskBoard
    {
        public static string Root(Dictionary<string, object> cfg) { throw new NotImplementedException(); }                 // never null
        public static string Create(Dictionary<string, object> cfg, string text) { throw new NotImplementedException(); }  // new file or null
        public static IEnumerable<string[]> List(Dictionary<string, object> cfg) { throw new NotImplementedException(); }
    }
}
