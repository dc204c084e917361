/*
 * Shows a force-directed map of the topics that SpiritGraph builds from a vault folder. When the
 * window is shown, or Rebuild is clicked, the graph is built on a thread-pool thread. The topic
 * list, edge weights and degrees are then handed to the UI thread, laid out and painted on a
 * double-buffered panel. Typing highlights matching labels. Clicking a circle selects the nearest
 * topic, highlights its edges and lists its files on the right, where a double-click opens a file.
 * Layout is recomputed on every resize from the same fixed seed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ZenvaTra {
public class GraphForm : Form {
    readonly string _vault;
    readonly Dictionary<string, object> _cfg;
    List<string> _ents = new List<string>();
    /// <summary>
    /// Keys are two entity keys joined by the \x01 character; the value is a weight that scales
    /// both the attraction and the line opacity.
    /// </summary>
    Dictionary<string, int> _edges = new Dictionary<string, int>();
    /// <summary>
    /// Read only through Rad to size circles; a missing entry counts as degree zero.
    /// </summary>
    Dictionary<string, int> _deg = new Dictionary<string, int>();
    /// <summary>
    /// Draw and Click2 index this directly for every entity in _ents, so it must be recomputed by
    /// Layout2 whenever _ents is replaced.
    /// </summary>
    Dictionary<string, PointF> _pos = new Dictionary<string, PointF>();
    /// <summary>
    /// _sel is the selected entity key or null; _hl is the trimmed, lowercased search text.
    /// </summary>
    string _sel, _hl = "";
    readonly Panel _canvas; readonly ListBox _files; readonly Label _info; readonly TextBox _find;
    /// <summary>
    /// Row index 0 is the text shown in the list and index 1 is passed to Process.Start; rows stay
    /// parallel to _files.Items by position.
    /// </summary>
    List<string[]> _fileRows = new List<string[]>();

    public GraphForm(string vaultDir, Dictionary<string, object> cfg) {
        _vault = vaultDir; _cfg = cfg;
        Text = Lang.T("AI Spirit - Knowledge map (Spirit graph)", "AI Spirit - Wissenskarte (Spirit-Graph)");
        Size = new Size(1180, 760); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Look.Bg; ForeColor = Color.White;
        var top = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Look.Panel };
        _find = new TextBox(); _find.SetBounds(12, 12, 260, 26); _find.Font = new Font("Segoe UI", 10);
        _find.TextChanged += (ss, ee) => { _hl = _find.Text.Trim().ToLowerInvariant(); _canvas.Invalidate(); };
        var go = Look.B(Lang.T("Rebuild", "Neu aufbauen"), 284, 7, 150, Color.FromArgb(2, 132, 199));
        go.Click += (ss, ee) => Rebuild();
        _info = new Label();
        _info.SetBounds(450, 14, 700, 22); _info.ForeColor = Look.Muted; _info.Font = new Font("Segoe UI", 9.5f);
        top.Controls.Add(_find); top.Controls.Add(go); top.Controls.Add(_info);
        var right = new Panel { Dock = DockStyle.Right, Width = 330, BackColor = Look.Panel, Padding = new Padding(10) };
        _files = new ListBox { Dock = DockStyle.Fill, BackColor = Look.Bg, ForeColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10) };
        _files.DoubleClick += (ss, ee) => { int i = _files.SelectedIndex; if (i >= 0 && i < _fileRows.Count) { try { Process.Start(_fileRows[i][1]); } catch {} } };
        var rh = new Label { Dock = DockStyle.Top, Height = 44, ForeColor = Look.Muted, Font = new Font("Segoe UI", 9), Text = Lang.T("Click a circle: its files appear here. Double-click opens the file.", "Klick auf einen Kreis: die Dateien erscheinen hier. Doppelklick öffnet die Datei.") };
        right.Controls.Add(_files); right.Controls.Add(rh);
        _canvas = new DBPanel { Dock = DockStyle.Fill, BackColor = Look.Bg };
        _canvas.Paint += Draw; _canvas.MouseClick += Click2;
        _canvas.Resize += (ss, ee) => Layout2();
        // The Fill canvas is added first so the top and right panels claim their edges before it
        // takes the remaining space.
        Controls.Add(_canvas); Controls.Add(right); Controls.Add(top);
        // Building waits until the window is shown, because BeginInvoke needs a window handle.
        Shown += (ss, ee) => Rebuild();
    }
    void Rebuild() {
        _info.Text = Lang.T("Reading your vault ...", "Lese deine Unterlagen ...");
        // Build and Top run off the UI thread, and the fields are only assigned inside the
        // BeginInvoke callback.
        ThreadPool.QueueUserWorkItem(_ => {
            // A failing build is ignored, and Top still reads whatever state SpiritGraph holds.
            try { SpiritGraph.Build(_vault, _cfg); } catch {}
            List<string> ents; Dictionary<string, int> ed, dg;
            SpiritGraph.Top(70, out ents, out ed, out dg);
            // If the form is already gone, BeginInvoke throws and the result is dropped.
            try { BeginInvoke((Action)(() => { _ents = ents; _edges = ed; _deg = dg; Layout2(); _info.Text = SpiritGraph.DocCount + Lang.T(" files in the graph · ", " Dateien im Graphen · ") + _ents.Count + Lang.T(" topics shown · type to highlight", " Themen gezeigt · tippen zum Hervorheben"); })); } catch {}
        });
    }
    void Layout2() {
        // Sizes are clamped to at least 300 so a tiny or minimized canvas still leaves room.
        int W = Math.Max(300, _canvas.ClientSize.Width), H = Math.Max(300, _canvas.ClientSize.Height);
        // The fixed seed makes the final layout reproducible for the same topics and canvas size.
        var rnd = new Random(7);
        var p = new Dictionary<string, PointF>();
        // Nodes start in the central 60%: with W=800, x falls between 160 and 640.
        foreach (var e in _ents) p[e] = new PointF((float)(W * (0.2 + 0.6 * rnd.NextDouble())), (float)(H * (0.2 + 0.6 * rnd.NextDouble())));
        // k is the ideal spacing: an 800x600 canvas with 48 topics gives sqrt(10000)*0.8 = 80.
        double k = Math.Sqrt((double)W * H / Math.Max(1, _ents.Count)) * 0.8;
        for (int it = 0; it < 220; it++) {
            var disp = new Dictionary<string, double[]>();
            foreach (var e in _ents) disp[e] = new double[2];
            for (int i = 0; i < _ents.Count; i++)
                for (int j2 = i + 1; j2 < _ents.Count; j2++) {
                    var a = p[_ents[i]]; var b = p[_ents[j2]];
                    double dx = a.X - b.X, dy = a.Y - b.Y; double d = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
                    // Every pair repels by k²/d: with k=80, f is 80 at d=80 and halves as the
                    // distance doubles.
                    double f = k * k / d;
                    disp[_ents[i]][0] += dx / d * f; disp[_ents[i]][1] += dy / d * f;
                    disp[_ents[j2]][0] -= dx / d * f; disp[_ents[j2]][1] -= dy / d * f;
                }
            foreach (var kv in _edges) {
                var pp = kv.Key.Split('\x01'); var a = p[pp[0]]; var b = p[pp[1]];
                double dx = a.X - b.X, dy = a.Y - b.Y; double d = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
                // Attraction is d²/k times 0.5+0.25·weight, capped at 3: weight 1 gives 0.75, and
                // weight 10 or more gives 3.
                double f = d * d / k * Math.Min(3, 0.5 + kv.Value * 0.25);
                disp[pp[0]][0] -= dx / d * f; disp[pp[0]][1] -= dy / d * f;
                disp[pp[1]][0] += dx / d * f; disp[pp[1]][1] += dy / d * f;
            }
            // The step limit falls linearly from 60 and holds at the floor of 2 from iteration 213
            // on.
            double temp = Math.Max(2, 60 * (1 - it / 220.0));
            foreach (var e in _ents) {
                double[] dd = disp[e]; double d2 = Math.Max(1, Math.Sqrt(dd[0] * dd[0] + dd[1] * dd[1]));
                var pt = p[e];
                // Each node moves along its net displacement by at most temp, plus a 1% pull
                // toward the center.
                double nx = pt.X + dd[0] / d2 * Math.Min(d2, temp) + (W / 2.0 - pt.X) * 0.01;
                double ny = pt.Y + dd[1] / d2 * Math.Min(d2, temp) + (H / 2.0 - pt.Y) * 0.01;
                // Margins of 60 px horizontally and 30 px vertically keep circles and labels on
                // screen.
                p[e] = new PointF((float)Math.Min(W - 60, Math.Max(60, nx)), (float)Math.Min(H - 30, Math.Max(30, ny)));
            }
        }
        _pos = p; _canvas.Invalidate();
    }
    /// <summary>
    /// Radius is 7+3.2·√degree, capped at 34: degree 9 gives 16.6, and degree 72 or more reaches
    /// the cap.
    /// </summary>
    float Rad(string e) { int d; _deg.TryGetValue(e, out d); return (float)Math.Min(34, 7 + Math.Sqrt(d) * 3.2); }
    /// <summary>
    /// The color is chosen by key prefix: p:, t: and l: each get their own color, and anything else
    /// gets blue.
    /// </summary>
    Color Col(string e) {
        if (e.StartsWith("p:")) return Color.FromArgb(244, 114, 182);
        if (e.StartsWith("t:")) return Color.FromArgb(250, 204, 21);
        if (e.StartsWith("l:")) return Color.FromArgb(52, 211, 153);
        return Color.FromArgb(56, 189, 248);
    }
    void Draw(object s, PaintEventArgs pe) {
        Graphics g = pe.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        if (_ents.Count == 0) { g.DrawString(Lang.T("No topics yet - add notes or documents to your vault.", "Noch keine Themen - lege Notizen oder Dokumente in deine Unterlagen."), new Font("Segoe UI", 12), Brushes.Gray, 30, 30); return; }
        foreach (var kv in _edges) {
            var pp = kv.Key.Split('\x01');
            // Edges whose endpoints have no laid-out position are skipped.
            PointF a, b; if (!_pos.TryGetValue(pp[0], out a) || !_pos.TryGetValue(pp[1], out b)) continue;
            bool hi = _sel != null && (pp[0] == _sel || pp[1] == _sel);
            // Unselected alpha is 25+12·weight, capped at 110: weight 1 gives 37, and weight 8 or
            // more gives 110.
            using (var pen = new Pen(hi ? Color.FromArgb(220, 0, 225, 255) : Color.FromArgb(Math.Min(110, 25 + kv.Value * 12), 148, 163, 184), hi ? 2.2f : 1f)) g.DrawLine(pen, a, b);
        }
        using (var nf = new Font("Segoe UI", 9, FontStyle.Bold))
        foreach (var e in _ents) {
            PointF p = _pos[e]; float r = Rad(e);
            string lab = SpiritGraph.Label(e);
            // Highlighting needs at least two characters and is a substring match on the
            // lowercased label.
            bool hlmatch = _hl.Length >= 2 && lab.ToLowerInvariant().Contains(_hl);
            bool selx = e == _sel;
            using (var br = new SolidBrush(Color.FromArgb(selx || hlmatch ? 255 : 200, Col(e)))) g.FillEllipse(br, p.X - r, p.Y - r, 2 * r, 2 * r);
            if (selx || hlmatch) using (var pen = new Pen(Color.White, 3)) g.DrawEllipse(pen, p.X - r - 3, p.Y - r - 3, 2 * r + 6, 2 * r + 6);
            var sz = g.MeasureString(lab, nf);
            // The label is centered horizontally just below the circle.
            g.DrawString(lab, nf, selx || hlmatch ? Brushes.White : new SolidBrush(Color.FromArgb(226, 232, 240)), p.X - sz.Width / 2, p.Y + r + 2);
        }
    }
    void Click2(object s, MouseEventArgs m) {
        string hit = null; double best = 1e9;
        // A hit is within radius+8 pixels, and the nearest center wins where circles overlap.
        foreach (var e in _ents) { var p = _pos[e]; double d = Math.Sqrt((p.X - m.X) * (p.X - m.X) + (p.Y - m.Y) * (p.Y - m.Y)); if (d < Rad(e) + 8 && d < best) { best = d; hit = e; } }
        // Clicking empty space clears the selection and the file list.
        _sel = hit; _canvas.Invalidate();
        _files.Items.Clear(); _fileRows.Clear();
        if (hit == null) return;
        foreach (var f in SpiritGraph.FilesFor(hit)) { _fileRows.Add(f); _files.Items.Add(f[0]); }
        _info.Text = SpiritGraph.Label(hit) + ": " + _fileRows.Count + Lang.T(" files", " Dateien");
    }
    class DBPanel : Panel {
        /// <summary>
        /// DoubleBuffered avoids flicker, and ResizeRedraw repaints the whole panel after a resize.
        /// </summary>
        public DBPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    }
}
}
