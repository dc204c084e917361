using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // WhatsApp Desktop on the PC, plus a wa.me link for the phone.
    public static class WhatsApp
    {
        public static string HandyLink;   // wa.me link left for the phone chat reply, null = none
        public static Dictionary<string, object> McpDef() { throw new NotImplementedException(); }
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static bool Installed() { throw new NotImplementedException(); }
        public static bool Running() { throw new NotImplementedException(); }
        public static IntPtr Window(bool show) { throw new NotImplementedException(); }
        public static string Describe(string target) { throw new NotImplementedException(); }
        public static string SendApproved(string target, string vaultDir) { throw new NotImplementedException(); }
        public static Dictionary<string, object> Probe() { throw new NotImplementedException(); }
    }
}
