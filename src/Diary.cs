using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Diary: one file per day (yyyy-MM-dd).
    public static class Diary
    {
        public static List<string> Days(string vault) { throw new NotImplementedException(); }      // newest first
        public static string Read(string vault, string day) { throw new NotImplementedException(); } // "" when missing
        public static void Write(string vault, string day, string text) { throw new NotImplementedException(); }
        public static string Dir(string vault) { throw new NotImplementedException(); }
        public static string FindDiaryExcel() { throw new NotImplementedException(); }              // path or null
    }
}
