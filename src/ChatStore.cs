using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    public static class ChatStore
    {
        public static string Short(string s, int max) { throw new NotImplementedException(); }
        public static void Archive(string vault, string id) { throw new NotImplementedException(); }
        public static List<ChatRecord> List(string vault) { throw new NotImplementedException(); }   // newest first
        public static ChatRecord New() { throw new NotImplementedException(); }
        public static ChatRecord NewZwilling() { throw new NotImplementedException(); }
        public static void Save(string vault, ChatRecord c) { throw new NotImplementedException(); }
    }
}
