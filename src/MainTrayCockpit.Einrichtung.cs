using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenvaTra
{
    public partial class MainTrayCockpit
    {
        // Developer toggle on the Help page (MainTrayCockpit.7.cs).
        void ShowNotice(string text)
        {
            try { _tray.ShowBalloonTip(3000, "AI Spirit", text, ToolTipIcon.Info); } catch { }
        }
        // Shows or hides what only developer mode has: the side bar's extra pages and the vault-only chat option.
        void RebuildChatButtons()
        {
            if (_chkFree != null && _chkSpeak != null) { _chkFree.Visible = SpiritDev.On; _chkSpeak.Left = SpiritDev.On ? 348 : 0; }
            LayoutSide();
        }

        // Actions of the first-run setup BaueEinrichtung (MainTrayCockpit.9.cs).
        void EinrichtungOrt(Action gehirnOk, string ziel = null) { throw new NotImplementedException(); }   // vault location; ziel = chosen folder
        void OeffneProfil() { throw new NotImplementedException(); }                                        // "tell Spirit about you"
        void BrainSetupOffnen(Action fertig) { throw new NotImplementedException(); }                       // brain page of SetupWizard; fertig() on OK
        void EinrichtungOllamaFertig() { throw new NotImplementedException(); }                             // local AI already there: choose it
        static void SyncSelect(Dictionary<string, object> cfg, string key, string value) { throw new NotImplementedException(); }
        void OllamaLaden() { throw new NotImplementedException(); }                                         // background Ollama install + small model
        void DeinSpiritFrage() { throw new NotImplementedException(); }                                     // twin chat with a question about you
        void BridgeEinrichten(int seite) { throw new NotImplementedException(); }                           // messenger bridges (phone, WhatsApp, ...)
        void MailEinrichten() { throw new NotImplementedException(); }
        void BridgesZeigen() { throw new NotImplementedException(); }                                       // status of the message assistants
        void OeffneEinstellungen() { throw new NotImplementedException(); }                                 // Settings page (voice)
    }
}
