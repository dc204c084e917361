using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    public static class SpiritAktenStandard
    {
        public static void Anlegen(string vault) { throw new NotImplementedException(); }   // writes missing standard akten; nothing for ""
    }
}
