/*
 * Shows a small round, always-on-top status bubble whose colour and animation reflect a state
 * code, and links it to a separate visible "AI Spirit" window. Setze is the entry point from any
 * thread: Holen lazily starts one STA thread with its own message loop and form, and each update
 * is marshalled onto that thread with BeginInvoke. Inside the form, two timers run while it is
 * shown: one animates the ring, the other hides the bubble when the Spirit window can no longer be
 * found. Clicking the bubble without dragging brings that window forward and hides the bubble.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZenvaTra
{
    // Kleines rundes Always-on-Top-Fenster, gerendert mit GDI+.
    // UI-Thread-sicher: alle Setzungen laufen per BeginInvoke über einen eigenen WinForms-Thread.
    public static class SpiritLiveKugel
    {
        /// <summary>
        /// Guards creation of the form and its thread so concurrent first calls start only one UI
        /// thread.
        /// </summary>
        private static readonly object _lk = new object();
        private static KugelForm _f;
        private static Thread _t;

        /// <summary>
        /// A null state falls back to "l", which maps to the listening look. Any exception is
        /// swallowed, so callers never see failures.
        /// </summary>
        public static void Setze(bool an, string st)
        {
            try
            {
                var f = Holen();
                // Returns quietly if the UI thread failed to start or did not publish a form
                // within Holen's wait.
                if (f == null || !f.IsHandleCreated) return;
                f.BeginInvoke(new MethodInvoker(() => f.Zustand(an, st ?? "l")));
            }
            catch { }
        }

        /// <summary>
        /// Reuses the existing form unless it has been disposed; otherwise it starts a new thread
        /// and blocks up to three seconds for it to publish the form.
        /// </summary>
        private static KugelForm Holen()
        {
            lock (_lk)
            {
                if (_f != null && !_f.IsDisposed) return _f;
                var bereit = new ManualResetEvent(false);
                _t = new Thread(() =>
                {
                    try
                    {
                        var f = new KugelForm();
                        // Reading Handle forces creation of the window handle on this thread, so
                        // BeginInvoke works before the form is ever shown.
                        var h = f.Handle;                  // Handle erzeugen
                        _f = f;
                        bereit.Set();
                        // Runs the loop without a main form, so hiding the bubble does not end the
                        // thread.
                        Application.Run();                 // Nachrichten-Pumpe dieses Threads
                    }
                    catch { bereit.Set(); }
                });
                _t.IsBackground = true;
                // WinForms controls need a single-threaded apartment on the thread that owns them.
                _t.SetApartmentState(ApartmentState.STA);
                _t.Name = "SpiritLiveKugel";
                _t.Start();
                // On timeout or a startup exception, _f may still be null, and Setze then does
                // nothing.
                bereit.WaitOne(3000);
                return _f;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc cb, IntPtr l);
        private delegate bool EnumProc(IntPtr h, IntPtr l);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder sb, int n);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder sb, int n);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int c);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        // sichtbares AI-Spirit-Hauptfenster (Titel "AI Spirit", Chrome_WidgetWin-Klasse)
        internal static IntPtr SpiritFenster()
        {
            // Stays IntPtr.Zero when no top-level window matches, which callers treat as "Spirit
            // is not open".
            IntPtr gefunden = IntPtr.Zero;
            try
            {
                EnumProc cb = (h, l) =>
                {
                    if (!IsWindowVisible(h)) return true;
                    var sb = new StringBuilder(256); GetWindowText(h, sb, 256);
                    var titel = sb.ToString();
                    // Accepts the exact title or titles of the form "AI Spirit - …".
                    if (titel != "AI Spirit" && !titel.StartsWith("AI Spirit - ")) return true;   // nur der Spirit-Kern
                    var kl = new StringBuilder(128); GetClassName(h, kl, 128);
                    if (!kl.ToString().StartsWith("Chrome_WidgetWin")) return true;
                    // Returning false stops EnumWindows at the first match.
                    gefunden = h; return false;
                };
                EnumWindows(cb, IntPtr.Zero);
            }
            catch { }
            return gefunden;
        }

        /// <summary>
        /// Returns false without touching any window if none is found.
        /// </summary>
        internal static bool Vorholen()
        {
            var h = SpiritFenster();
            if (h == IntPtr.Zero) return false;
            // Uses 9 (SW_RESTORE) for a minimized window and 5 (SW_SHOW) otherwise, before asking
            // for foreground.
            ShowWindow(h, IsIconic(h) ? 9 : 5);
            SetForegroundWindow(h);
            return true;
        }

        private class KugelForm : Form
        {
            private const int D = 92;          // Durchmesser
            private string _st = "l";          // l/t/s/p
            private float _w;                  // Ring-Drehwinkel
            private float _puls;               // Zustandspuls
            private readonly System.Windows.Forms.Timer _ani = new System.Windows.Forms.Timer();
            private readonly System.Windows.Forms.Timer _wache = new System.Windows.Forms.Timer();
            private readonly ToolTip _tip = new ToolTip();
            private Image _gesicht;
            private Point _down;
            private bool _zieht, _gedrueckt;
            /// <summary>
            /// Static, so a dragged position survives hiding and recreation of the form.
            /// </summary>
            private static Point? _pos;

            public KugelForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                Size = new Size(D, D);
                BackColor = Color.FromArgb(10, 14, 30);
                DoubleBuffered = true;
                Text = "AI Spirit Live";
                Cursor = Cursors.Hand;
                // Clips the square form to a circle of diameter D, so the corners are neither
                // drawn nor clickable.
                using (var gp = new GraphicsPath()) { gp.AddEllipse(0, 0, D, D); Region = new Region(gp); }
                try
                {
                    var img = MobileApp.Face();            // eingebettetes Spirit-Porträt
                    if (img != null && img.Length > 0) _gesicht = Image.FromStream(new System.IO.MemoryStream(img));
                }
                catch { }
                _ani.Interval = 40; _ani.Tick += (s, e) => Schritt();
                // Every two seconds, hides the bubble while it is visible and the Spirit window is
                // gone.
                _wache.Interval = 2000; _wache.Tick += (s, e) => { if (Visible && SpiritFenster() == IntPtr.Zero) Verstecken(); };
                MouseDown += (s, e) => { if (e.Button != MouseButtons.Left) return; _gedrueckt = true; _zieht = false; _down = e.Location; };
                // Dragging starts only after moving more than 4 pixels on either axis. Because the
                // form moves under the cursor, offsetting from the fixed grab point _down keeps
                // the cursor on the same spot of the bubble.
                MouseMove += (s, e) => { if (!_gedrueckt) return; if (!_zieht && (Math.Abs(e.X - _down.X) > 4 || Math.Abs(e.Y - _down.Y) > 4)) _zieht = true; if (_zieht) { Location = new Point(Location.X + e.X - _down.X, Location.Y + e.Y - _down.Y); _pos = Location; } };
                // A press that did not turn into a drag counts as a click. It brings the Spirit
                // window forward and then hides the bubble.
                MouseUp += (s, e) => { if (!_gedrueckt) return; _gedrueckt = false; if (_zieht) return; SpiritLiveKugel.Vorholen(); Verstecken(); };
            }
            /// <summary>
            /// Lets Show display the bubble without taking focus from the active window.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get { var cp = base.CreateParams; cp.ExStyle |= 0x80 | 0x08; return cp; } // TOOLWINDOW|TOPMOST
            }

            /// <summary>
            /// Called on the UI thread via Setze. "an" false only hides. Otherwise it updates state
            /// and tooltip, and on first show places the form and starts both timers.
            /// </summary>
            public void Zustand(bool an, string st)
            {
                if (!an) { Verstecken(); return; }
                _st = st;
                _tip.SetToolTip(this, Text_(st));
                if (!Visible)
                {
                    if (_pos == null)
                    {
                        // Example: a working area of 1920×1040 at the origin gives (1920-92-24,
                        // 1040-92-24) = (1804, 924), the bottom-right corner with a 24-pixel gap.
                        var wa = Screen.PrimaryScreen.WorkingArea;
                        _pos = new Point(wa.Right - D - 24, wa.Bottom - D - 24);
                    }
                    Location = _pos.Value;
                    Show(); _ani.Start(); _wache.Start();
                }
                // Reasserted on every update so the bubble stays above windows that became topmost
                // since it was shown.
                TopMost = true;
                Invalidate();
            }

            /// <summary>
            /// Stopping the timers first keeps the watchdog and the animation idle while the bubble
            /// is hidden.
            /// </summary>
            private void Verstecken()
            {
                _ani.Stop(); _wache.Stop();
                if (Visible) Hide();
            }

            private static string Text_(string st)
            {
                switch (st)
                {
                    case "t": return Lang.T("Spirit is thinking … – click to open", "Spirit denkt nach … – klicken zum Öffnen");
                    case "s": return Lang.T("Spirit is speaking – click to open", "Spirit spricht – klicken zum Öffnen");
                    case "p": return Lang.T("Paused – click to open", "Pause – klicken zum Öffnen");
                    default: return Lang.T("Spirit is listening – click to open", "Spirit hört zu – klicken zum Öffnen");
                }
            }

            private Color Farbe()
            {
                switch (_st)
                {
                    case "t": return Color.FromArgb(168, 85, 247);   // denkt
                    case "s": return Color.FromArgb(52, 211, 153);   // spricht
                    case "p": return Color.FromArgb(100, 116, 139);
                    default: return Color.FromArgb(34, 211, 238);    // hört zu
                }
            }

            private void Schritt()
            {
                // Degrees per 40 ms tick. Thinking turns 14° (350°/s), speaking 8°, listening 4°
                // and paused 1°; the arc itself is not drawn when paused.
                float dreh = _st == "t" ? 14f : _st == "s" ? 8f : _st == "p" ? 1f : 4f;
                _w = (_w + dreh) % 360;
                // Speaking pulses faster. At 0.35 rad per tick, one sine period is about 18 ticks
                // (≈0.72 s), versus about 52 ticks (≈2.1 s) at 0.12.
                _puls += _st == "s" ? 0.35f : 0.12f;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.Clear(BackColor);
                // The 9-pixel margin leaves a 74×74 face area inside the 92-pixel bubble, clear of
                // the rings.
                int m = 9; var dr = new Rectangle(m, m, D - 2 * m, D - 2 * m);
                // The scale uses the larger ratio so the image covers the circle. A 300×200 image
                // gets f = max(0.247, 0.37) = 0.37, which draws it at 111×74 at x = 9 + (74-111)/2
                // = -9.5, trimming the sides.
                if (_gesicht != null)
                {
                    // rund beschnitten, Seitenverhältnis bleibt erhalten
                    using (var gp = new GraphicsPath()) { gp.AddEllipse(dr); g.SetClip(gp); var f = Math.Max((float)dr.Width / _gesicht.Width, (float)dr.Height / _gesicht.Height); var dw = _gesicht.Width * f; var dh = _gesicht.Height * f; g.DrawImage(_gesicht, dr.X + (dr.Width - dw) / 2f, dr.Y + (dr.Height - dh) / 2f, dw, dh); g.ResetClip(); }
                }
                Color c = Farbe();
                // Maps the pulse sine to 0..1. The ring alpha then swings between 110 and 190, and
                // stays fixed at 90 when paused.
                float hell = (float)(0.5 + 0.5 * Math.Sin(_puls));
                // pulsierender Außenring
                using (var pen = new Pen(Color.FromArgb(_st == "p" ? 90 : (int)(110f + 80f * hell), c), 4f))
                    g.DrawEllipse(pen, 4.5f, 4.5f, 83f, 83f);
                // The 83-pixel circle at 4.5 keeps the 5-pixel pen inside the 92-pixel region. The
                // arc spans 70° while thinking and 110° otherwise, starting at the current angle
                // _w.
                if (_st != "p")
                {
                    // drehender Zustandsbogen
                    using (var pen = new Pen(c, 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(pen, 4.5f, 4.5f, 83f, 83f, _w, _st == "t" ? 70f : 110f);
                }
            }
        }
    }
}
