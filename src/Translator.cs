using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZenvaTra {
  // The Interpreter tab: translate between supported languages through the
  // user's brain, with the script as hint for the auto-detected source language.
  public static class Translator {
    // Language code -> display name (de/en first).
    public static readonly Dictionary<string, string> Names = new Dictionary<string, string>
    {
      {"de","German"}, {"en","English"},
      {"th","Thai"}, {"zh","Chinese (Simplified)"}, {"ja","Japanese"}, {"ko","Korean"},
      {"vi","Vietnamese"}, {"lo","Lao"}, {"km","Khmer"}, {"my","Burmese"},
      {"id","Indonesian"}, {"ms","Malay"}, {"tl","Filipino (Tagalog)"},
      {"ru","Russian"}, {"uk","Ukrainian"}, {"pl","Polish"}, {"tr","Turkish"},
      {"es","Spanish"}, {"fr","French"}, {"it","Italian"}, {"pt","Portuguese"},
      {"nl","Dutch"}, {"ar","Arabic"}, {"hi","Hindi"}
    };

    // Whisper reports languages by NAME (auto-detection), not code.
    static readonly Dictionary<string, string> WhisperNames = new Dictionary<string, string>
    {
      {"german","de"}, {"english","en"}, {"thai","th"}, {"chinese","zh"},
      {"mandarin","zh"}, {"cantonese","zh"}, {"japanese","ja"}, {"korean","ko"},
      {"vietnamese","vi"}, {"lao","lo"}, {"khmer","km"}, {"burmese","my"},
      {"myanmar","my"}, {"indonesian","id"}, {"malay","ms"}, {"tagalog","tl"},
      {"filipino","tl"}, {"russian","ru"}, {"ukrainian","uk"}, {"polish","pl"},
      {"turkish","tr"}, {"spanish","es"}, {"french","fr"}, {"italian","it"},
      {"portuguese","pt"}, {"dutch","nl"}, {"arabic","ar"}, {"hindi","hi"}
    };

    // Name ("Thai") or code (whisper says "th") -> supported code, else "".
    public static bool Known(string code) {
      return code != null && Names.ContainsKey(code);
    }
    public static string CodeOf(string whisperLang) {
      string l = (whisperLang ?? "").Trim().ToLowerInvariant();
      string c;
      // Names are tried before codes, so a name like "thai" and a code like "th" both give "th".
      // Input is lowercased first, so "Thai" matches too.
      if (WhisperNames.TryGetValue(l, out c)) return c;
      // An unsupported or empty value gives "". Callers must check for that before indexing Names.
      return Known(l) ? l : "";
    }

    // Script-derived language hint for the source text ("" if not detectable,
    // e.g. English/German/Romanian: those share the Latin script).
    public static string ScriptLang(string t) {
      string[][] scripts = new string[][] {
        new string[]{ "th", "[\\u0E00-\\u0E7F]" },   // Thai
        new string[]{ "lo", "[\\u0E80-\\u0EFF]" },   // Lao
        new string[]{ "km", "[\\u1780-\\u17FF]" },   // Khmer
        new string[]{ "my", "[\\u1000-\\u109F]" },   // Burmese
        new string[]{ "ja", "[\\u3040-\\u30FF]" },   // Japanese kana
        new string[]{ "zh", "[\\u4E00-\\u9FFF]" },   // Chinese (no kana present)
        new string[]{ "ko", "[\\uAC00-\\uD7AF]" },   // Korean hangul
        new string[]{ "ru", "[\\u0400-\\u04FF]" },   // Cyrillic
        new string[]{ "ar", "[\\u0600-\\u06FF]" },   // Arabic
        new string[]{ "hi", "[\\u0900-\\u097F]" }    // Devanagari
      };
      // a clearly Latin text (e.g. English) must not be mis-read because a
      // single accented letter turns up elsewhere
      int lat = System.Text.RegularExpressions.Regex.Matches(t ?? "", "[A-Za-z\\u00C0-\\u024F]").Count;
      string best = ""; int bestN = 0;
      foreach (string[] s in scripts) {
        int n = System.Text.RegularExpressions.Regex.Matches(t ?? "", s[1]).Count;
        // Strictly greater than the Latin letter count, so mostly Latin text with a few foreign
        // letters stays undetected. For example, 3 Thai letters among 20 Latin letters yields "".
        // Ties between scripts keep the earlier entry in the table.
        if (n > bestN && n > lat) { bestN = n; best = s[0]; }
      }
      // Kana and ideographs are counted separately, so mixed Japanese often has more ideographs
      // and is first rated "zh". That makes this second check necessary.
      if (best == "zh") {
        // kana are an unambiguous Japanese sign; CJK ideographs alone are Chinese
        if (System.Text.RegularExpressions.Regex.IsMatch(t ?? "", "[\\u3040-\\u30FF]")) best = "ja";
      }
      // Ukrainian shares the Cyrillic block, so any one Ukrainian-only letter switches the result.
      // Russian-only letters are not checked.
      if (best == "ru") {
        // Ukrainian-only letters (і ї є ґ)
        if (System.Text.RegularExpressions.Regex.IsMatch(t ?? "", "[\\u0404\\u0406\\u0407\\u0490\\u0454\\u0456\\u0457\\u0491]")) best = "uk";
      }
      return best;
    }

    // Translate `text` from `from` into `to` via the user's brain.
    // err is shown to the user, never returned as translation.
    public static string Translate(string text, string from, string to, string vaultDir,
                                   Dictionary<string, object> cfg, out string err) {
      return Translate(text, from, to, "", vaultDir, cfg, out err);
    }

    // gender ("f" = the speaker is a woman): makes the brain use the matching
    // Thai/Lao polite forms (ค่ะ/คะ, ครับ etc.) automatically.
    public static string Translate(string text, string from, string to, string gender,
                                   string vaultDir, Dictionary<string, object> cfg, out string err) {
      err = "";
      text = (text ?? "").Trim();
      // On failure the method returns null and fills err, so callers must check for null.
      if (text.Length == 0) { err = Lang.T("Nothing to translate.", "Nichts zu übersetzen."); return null; }
      // Input longer than 2000 characters is silently cut, which bounds the prompt size.
      if (text.Length > 2000) text = text.Substring(0, 2000);
      // Names[from] and Names[to] throw KeyNotFoundException for unsupported codes, including "".
      // That throw happens outside the try block, so the caller gets the exception rather than
      // err.
      string sys =
        "You are a professional interpreter in a live face-to-face conversation. " +
        "Translate the user's message from " + Names[from] + " into " + Names[to] + ". " +
        "Reply ONLY with the translation in " + Names[to] + ", in natural spoken language, " +
        "keeping the tone (polite/casual). No explanations, no quotes, no transliteration, no notes. " +
        "If the message is already in " + Names[to] + ", translate it into " + Names[from] + " instead.";
      if (to == "th" || to == "lo") {   // Thai/Lao polite forms depend on the speaker's gender
        // Only the exact values "f" and "m" add an instruction. The empty gender passed by the
        // short overload adds nothing.
        if (gender == "f")
          sys += " The speaker is a woman: use female polite forms (Thai: ค่ะ / คะ, ฉัน or ดิฉัน).";
        else if (gender == "m")
          sys += " The speaker is a man: use male polite forms (Thai: ครับ, ผม).";
        // gender not determinable: no instruction
      }
      try {
        string r = BrainRouter.Plain(sys, text, vaultDir, cfg);
        // Straight and typographic quotes are stripped even though the prompt forbids quotes. The
        // inner Trim calls also remove whitespace exposed by that stripping.
        r = (r ?? "").Trim().Trim(new char[]{'"','“','”','„'}).Trim();
        // Null and empty replies both count as failure, so a successful call never returns an
        // empty string.
        if (r.Length == 0) { err = Lang.T("The brain gave no answer.", "Das Gehirn hat nicht geantwortet."); return null; }
        return r;
      } catch (Exception e) { err = e.Message; return null; }
    }
  }
}
