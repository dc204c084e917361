using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // One step of a Studio pipeline (JSON keys name, script, args).
    public class StudioStep
    {
        public string Name = "";
        public string Script = "";
        public string Args = "";
    }
}
