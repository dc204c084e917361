/*
 * Shows the models that BrainRouter.LocalModels reports in a dialog, marks the one
 * Audiobook.LoadedLocal reports as loaded, and hands the user's choice back through the public
 * fields. Load2 fills the list when the dialog is built and again on each Refresh. The Use button
 * reads the selected row by index from _models, so list rows and _models entries have to stay in
 * the same order. Callers should read Server, Model and UseAsBrain only after the dialog returns
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ZenvaTra {
    public class LocalModelPicker : Form {
        readonly ListBox _list = new ListBox();
        readonly Label _status;
        readonly CheckBox _use = new SpiritCheckBox();
        /// <summary>
        /// Each entry is a two-element array holding the server tag and then the model id. Row i of
        /// _list shows entry i.
        /// </summary>
        List<string[]> _models = new List<string[]>(); // [server, id]
        /// <summary>
        /// These are filled only by the Use button and stay empty when the dialog is cancelled.
        /// </summary>
        public string Server = ""; public string Model = "";
        public bool UseAsBrain;

        public LocalModelPicker(Dictionary<string, object> cfg) {
            Look.Dpi(this);
            Text = Lang.T("AI Spirit - Local AI model", "AI Spirit - Lokales KI-Modell"); Icon = Look.AppIcon(); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(560, 430); BackColor = Look.Bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10f);
            Controls.Add(Look.L(Lang.T("Choose a local model", "Lokales Modell wählen"), 18, 14, 520, 32, 14f, true, Look.Cyan));
            _status = Look.L("", 20, 50, 520, 40, 9f, false, Look.Muted); Controls.Add(_status);
            _list.SetBounds(20, 94, 520, 220); _list.BackColor = Look.Panel; _list.ForeColor = Color.White; _list.BorderStyle = BorderStyle.FixedSingle; Controls.Add(_list);
            _use.Text = Lang.T("Use this model as Spirit's brain", "Dieses Modell als Spirits Gehirn nutzen"); _use.SetBounds(20, 322, 520, 28); _use.ForeColor = Color.White; _use.Checked = true; Controls.Add(_use);

            Button refresh = Look.B(Lang.T("Refresh", "Aktualisieren"), 20, 372, 140, Color.FromArgb(51, 65, 85));
            refresh.Click += delegate { Load2(cfg); };
            Button cancel = Look.B(Lang.T("Cancel", "Abbrechen"), 300, 372, 110, Color.FromArgb(51, 65, 85));
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Button use = Look.B(Lang.T("Use model", "Übernehmen"), 420, 372, 120, Color.FromArgb(2, 132, 199));
            use.Click += delegate {
                int i = _list.SelectedIndex;
                // This check also covers the placeholder row that is added when no models are
                // found. With zero models, index 0 is not below _models.Count, so the user sees
                // the prompt instead of an index error.
                if (i < 0 || i >= _models.Count) { MessageBox.Show(this, Lang.T("Please select a model.", "Bitte ein Modell auswählen."), "AI Spirit"); return; }
                Server = _models[i][0]; Model = _models[i][1]; UseAsBrain = _use.Checked;
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(refresh); Controls.Add(cancel); Controls.Add(use);
            Load2(cfg);
        }

        void Load2(Dictionary<string, object> cfg) {
            _status.Text = BrainRouter.LocalStatus();
            _models = BrainRouter.LocalModels();
            _list.Items.Clear();
            object cur;
            // The configured model id is used for preselection only when no loaded model is
            // reported.
            string curId = cfg.TryGetValue("lokal_modell", out cur) && cur != null ? cur.ToString() : "";
            // Failures from LoadedLocal are swallowed so the list still fills. The result is read
            // as a [server, id] pair, like the _models entries.
            string[] loaded = null; try { loaded = Audiobook.LoadedLocal(); } catch { }
            for (int i = 0; i < _models.Count; i++) {
                // A row counts as loaded only when both its server tag and its model id match.
                bool isLoaded = loaded != null && loaded[0] == _models[i][0] && loaded[1] == _models[i][1];
                // Any server tag other than "ollama" gets the second label.
                _list.Items.Add((_models[i][0] == "ollama" ? "Ollama:  " : "LM Studio:  ") + _models[i][1] + (isLoaded ? Lang.T("   ✓ loaded - Spirit uses this one", "   ✓ geladen - das nimmt Spirit") : ""));
                // A loaded model wins the selection, and the configured id is the fallback. If
                // several rows match, the last one stays selected.
                if (isLoaded || (loaded == null && _models[i][1] == curId)) _list.SelectedIndex = i;
            }
            // Once a loaded model is known, this message replaces the status text set at the start
            // of Load2.
            if (loaded != null) _status.Text = Lang.T("Spirit always uses the model that is loaded in LM Studio / Ollama.", "Spirit nimmt immer das Modell, das in LM Studio / Ollama geladen ist.");
            if (_models.Count == 0) _list.Items.Add(Lang.T("(no models found - start LM Studio's local server or Ollama)", "(keine Modelle gefunden - LM-Studio-Server oder Ollama starten)"));
        }
    }
}
