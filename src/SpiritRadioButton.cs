using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Radio button drawn in Spirit's style: UserPaint, OnPaint -> SpiritBoxPaint.Draw (mind_window.cs).
    public class SpiritRadioButton : RadioButton
    {
    }
}
