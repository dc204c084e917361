using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Local AI checks for the in-cockpit setup.
    public static class SpiritLLM
    {
        public static bool KiDa() { throw new NotImplementedException(); }          // a local AI answers
        public static bool OllamaBereit() { throw new NotImplementedException(); }  // Ollama installed or running
    }
}
