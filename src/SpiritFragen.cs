using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Getting-to-know-you question catalogue and knowledge gaps.
    public static class SpiritFragen
    {
        public static string KatalogText(string vault, string id, bool de) { throw new NotImplementedException(); }     // null = no longer applies
        public static bool NaechsteKatalogFrage(string vault, Dictionary<string, object> cfg, bool de, out string id, out string text) { throw new NotImplementedException(); }
        public static string StarteEinzel(string vault, string id, bool de) { throw new NotImplementedException(); }    // question for the chat or null
        public static IEnumerable<string[]> Beantwortete(string vault, bool de) { throw new NotImplementedException(); } // {id, question, answer}
        public static bool AntwortZuruecknehmen(string vault, string id) { throw new NotImplementedException(); }
        public static void Sammeln(string vault, Dictionary<string, object> cfg) { throw new NotImplementedException(); }
        public static void Luecke(string vault, string frage) { throw new NotImplementedException(); }
    }
}
