using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Spirit's files (02_Spirit_Brain_Memory/Spirit_Akten/*.md): fixed answers, replacement rules, prompt text.
    public static class SpiritAkten
    {
        public static string Text { get; private set; } = "";   // English prompt part; "" when nothing is loaded
        public static string Kurz { get; private set; } = "";   // German short prompt part; "" when nothing is loaded
        public static void Load(string vault) { throw new NotImplementedException(); }                 // replaces the loaded state
        public static string Antwort(string frage, bool en) { throw new NotImplementedException(); }   // null = no fixed answer
        public static string Ersetze(string t) { throw new NotImplementedException(); }
        public static string OhneRohJson(string antwort, string frage) { throw new NotImplementedException(); }
        public static string OhneQuellen(string t) { throw new NotImplementedException(); }
        public static string Smalltalk(string q, bool en) { throw new NotImplementedException(); }       // null = none
        public static string Smalltalk(string q, string sprache) { throw new NotImplementedException(); } // "th"; null = none
    }
}
