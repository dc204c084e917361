using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Thai texts for Lang.T: key = the English text, value = the Thai text.
    public static class ThaiServer
    {
        public static readonly Dictionary<string, string> Texte = new Dictionary<string, string>();
    }
}
