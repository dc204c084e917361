using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Check box drawn in Spirit's style: UserPaint, OnPaint -> SpiritBoxPaint.Draw (mind_window.cs).
    public class SpiritCheckBox : CheckBox
    {
    }
}
