using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Background watcher that keeps the local model in step with the chosen brain.
    // Called at every start (Program.cs) without try: it must return at once and never throw.
    public static class SpiritModellWaechter
    {
        public static void Start(string vault) { }
    }
}
