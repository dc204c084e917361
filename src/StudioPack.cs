using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Story -> master table of the video pipeline.
    public static class StudioPack
    {
        public const string VideoPipeId = "trailer_master";
        public static string StoryToTable(string vaultDir, string name, string story, out List<string> rows) { throw new NotImplementedException(); }  // folder, or null with rows[0] = error
    }
}
