using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Receives the "changed" flag of the developer toggle: SpiritDev.Toggle(cfg, vault, out LongLatency.Changed)
    // (MainTrayCockpit.7.cs). It must be a field, since it is passed as out.
    public static class LongLatency
    {
        public static bool Changed;
    }
}
