/*
 * Supplies a shared dark palette, a once-loaded logo and icon, and factory helpers that build
 * pre-styled WinForms labels, buttons, text boxes and a header bar. Header builds its logo and two
 * labels with Logo and L, then docks the finished panel to the top of the parent. Logo and AppIcon
 * swallow load errors.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZenvaTra {
  // Shared look: deep space dark + cyan/violet accent.
  internal static class Look {
    public static readonly Color Bg    = Color.FromArgb(6, 11, 22);
    public static readonly Color Panel = Color.FromArgb(11, 19, 38);
    public static readonly Color Cyan  = Color.FromArgb(0, 225, 255);
    public static readonly Color Mint  = Color.FromArgb(52, 211, 153);
    public static readonly Color Muted = Color.FromArgb(148, 163, 184);

    private static Image _logo;   // official A.I. Spirit logo (embedded resource)
    private static Icon _icon;    // icon taken from the running .exe itself

    public static Image Logo() {
      // A failed or missing load leaves _logo null, so each later call tries again and may return
      // null.
      if (_logo != null) return _logo;
      try {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenreViaLogo.png");
        // The stream stays open because Image.FromStream needs its source stream for the image's
        // lifetime.
        if (s != null) _logo = Image.FromStream(s);
      } catch {}
      return _logo;
    }

    public static Icon AppIcon() {
      if (_icon != null) return _icon;
      try { _icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
      // The system fallback icon is not cached, so a failed extraction is retried on every call.
      return _icon ?? SystemIcons.Application;
    }

    // Dark gradient header bar with logo + title + subtitle. Docked Top.
    public static void Header(Control parent, int height, string title, string sub) {
      Panel h = new Panel();
      h.Height = height; h.Dock = DockStyle.Top; h.BackColor = Bg;
      // Each repaint fills a horizontal (0 degree) navy-to-violet gradient and then draws a 2px
      // cyan line along the bottom edge.
      h.Paint += delegate(object s, PaintEventArgs e) {
        using (LinearGradientBrush br = new LinearGradientBrush(h.ClientRectangle,
            Color.FromArgb(8, 16, 38), Color.FromArgb(38, 18, 72), 0f)) {
          e.Graphics.FillRectangle(br, h.ClientRectangle);
        }
        using (Pen p = new Pen(Cyan, 2f)) {
          e.Graphics.DrawLine(p, 0, h.Height - 1, h.Width, h.Height - 1);
        }
      };
      PictureBox logo = new PictureBox();
      // Vertically centres the 56px logo: a height of 80 gives y = 12.
      logo.SetBounds(16, (height - 56) / 2, 56, 56);
      logo.SizeMode = PictureBoxSizeMode.Zoom;
      logo.BackColor = Color.Transparent;
      logo.Image = Look.Logo();
      h.Controls.Add(logo);
      // Title and subtitle sit around the vertical midpoint: with height 80, the title spans y 10
      // to 46 and the subtitle y 46 to 68.
      Label t = L(title, 84, height / 2 - 30, 640, 36, 17f, true, Cyan);
      Label su = L(sub, 86, height / 2 + 6, 700, 22, 9.5f, false, Color.FromArgb(203, 213, 225));
      h.Controls.Add(t); h.Controls.Add(su);
      parent.Controls.Add(h);
    }

    // Set the form's design baseline to 96 DPI and let it scale by DPI.
    public static void Dpi(Form f) {
      f.AutoScaleDimensions = new SizeF(96f, 96f);
      f.AutoScaleMode = AutoScaleMode.Dpi;
    }

    public static Label L(string text, int x, int y, int w, int h, float size, bool bold, Color c) {
      Label l = new Label();
      l.Text = text;
      l.SetBounds(x, y, w, h);
      l.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
      l.ForeColor = c;
      l.BackColor = Color.Transparent;
      l.AutoEllipsis = true;   // truncate long text with an ellipsis
      // Shows an ampersand in the text literally instead of treating it as an access-key marker.
      l.UseMnemonic = false;
      return l;
    }

    public static Button B(string text, int x, int y, int w, Color bg) {
      Button b = new RoundButton();
      b.Text = text;
      // Every button gets a fixed height of 34 pixels; only the width varies.
      b.SetBounds(x, y, w, 34);
      b.FlatStyle = FlatStyle.Flat;
      b.BackColor = bg;
      b.ForeColor = Color.White;
      b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
      return b;
    }

    public static TextBox T(int x, int y, int w, int h) {
      TextBox t = new TextBox();
      t.SetBounds(x, y, w, h);
      t.BackColor = Panel;
      t.ForeColor = Color.White;
      t.BorderStyle = BorderStyle.FixedSingle;
      t.Font = new Font("Segoe UI", 10f);
      return t;
    }
  }
}
