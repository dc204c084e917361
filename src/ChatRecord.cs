using System;
using System.Collections.Generic;

namespace ZenvaTra
{
    // One chat, stored as JSON (public fields, JavaScriptSerializer).
    public class ChatRecord
    {
        public string Id = "";                                  // "yyyyMMdd_HHmmss_xxxx"; "_zw" marks a twin chat
        public string Title = "";
        public List<string[]> Messages = new List<string[]>();  // {"user"|"assistant", text}
        public bool Zwilling;
        public DateTime Updated;
    }
}
