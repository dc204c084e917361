using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // An Android phone over adb (wireless debugging, QR pairing).
    public static class PhoneLink
    {
        public static Dictionary<string, object> McpDef(string name) { throw new NotImplementedException(); }
        public static Dictionary<string, object> Execute(string tool, Dictionary<string, object> args, string vaultDir, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static string Adb() { throw new NotImplementedException(); }                                     // adb path or null
        public static List<string> Devices() { throw new NotImplementedException(); }                           // serials in state "device"
        public static string Run(string adbArgs, int timeoutMs, out int exitCode) { throw new NotImplementedException(); }
        public static string Model() { throw new NotImplementedException(); }                                   // null when no phone
        public static bool Linked(Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static bool LinkUp() { throw new NotImplementedException(); }
        public static string TryConnect() { throw new NotImplementedException(); }
        public static string[] NewPairing() { throw new NotImplementedException(); }                            // {QR text, name, password}
        public static string EnsureAdb(Action<string> progress, out string err) { throw new NotImplementedException(); }
        public static string WaitAndPair(string name, string password, int timeoutSec, Func<bool> cancelled, Action<string> progress, out string err) { throw new NotImplementedException(); }  // serial or null
    }
}
