using System;
using System.Collections.Generic;

namespace ZenvaTra
{
    // One letter-scan job (LetterScanner.cs), shaped like AudiobookJob.
    public class LetterJob
    {
        public string Id = "";
        public string Lang = "";       // key of Translator.Names
        public string State = "";
        public int Pct;
        public bool Done;
        public string Error = "";
        public string Model = "";
        public string File = "";
        public Dictionary<string, object> Result;
        public DateTime Started = DateTime.Now;
    }
}
