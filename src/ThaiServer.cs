using System.Collections.Generic;

namespace ZenvaTra
{
    // Thai texts for Lang.T: key = the English text, value = the Thai text.
    public static class ThaiServer
    {
        public static readonly Dictionary<string, string> Texte = new Dictionary<string, string>();
    }
}
