using System.Collections.Generic;

namespace ZenvaTra
{
    // Thai texts for Lang.T (phone requests with ?ul=th): key = the English text, value = the Thai text.
    // Texts without an entry are answered in English.
    public static class ThaiServer
    {
        public static readonly Dictionary<string, string> Texte = new Dictionary<string, string>
        {
            { "Code wrong or expired.", "รหัสไม่ถูกต้องหรือหมดอายุแล้ว" },
            { "Not allowed for helpers.", "ผู้ช่วยไม่ได้รับอนุญาต" },
            { "Error: ", "ข้อผิดพลาด: " },
            { "Phone", "โทรศัพท์" },
            { "Local AI", "AI ในเครื่อง" },
            { "Spirit documents", "เอกสารของ Spirit" },
            { "Vault (free)", "คลังข้อมูล (ฟรี)" },
            { "No AI is reachable right now. Please set up a brain in the settings.", "ตอนนี้ไม่มี AI ที่ใช้งานได้ กรุณาตั้งค่าสมองในการตั้งค่า" },
            { "Offline mode needs a local AI on your PC. Please start LM Studio or Ollama - or switch offline mode off.", "โหมดออฟไลน์ต้องใช้ AI ในเครื่องพีซี กรุณาเปิด LM Studio หรือ Ollama หรือปิดโหมดออฟไลน์" },
            { "Just answer in the chat.", "ตอบในแชทได้เลย" }
        };
    }
}
