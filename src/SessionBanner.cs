/*
 * Borderless, always-on-top red strip at the top centre of the primary screen, shown during a
 * session. It can be dragged by its text within the current screen, and Termina calls the onStop
 * callback given by the owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Striscia rossa in alto mentre qualcuno è collegato.
internal class SessionBanner : Form
{
    private readonly Action onStop;
    private Point dragFrom;

    public SessionBanner(Action onStop)
    {
        this.onStop = onStop;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(200, 40, 50);
        StartPosition = FormStartPosition.Manual;

        // i valori in DIP vanno moltiplicati per lo scaling di sistema
        float k;
        using (Graphics g = CreateGraphics()) k = g.DpiX / 96f;
        // Sizes are written for 96 DPI and scaled: at 144 DPI k is 1.5, so the 32-pixel height
        // becomes 48.
        Func<int, int> S = (v) => (int)Math.Round(v * k);

        var font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        string txt = "Assistenza remota in corso · il tecnico vede lo schermo";
        int textW = TextRenderer.MeasureText(txt, font).Width;
        Height = S(32);
        // Left margin, measured text, gap, button and right margin. The button placed at Width −
        // 86 − 4 (scaled) therefore sits right after the text.
        Width = S(14) + textW + S(10) + S(86) + S(4);

        var lbl = new Label
        {
            Text = txt,
            ForeColor = Color.White,
            Font = font,
            AutoSize = false,
            Location = new Point(S(14), 0),
            Size = new Size(textW + S(6), Height),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.SizeAll
        };
        var stop = new Button
        {
            Text = "Termina",
            Location = new Point(Width - S(86) - S(4), S(4)),
            Size = new Size(S(86), Height - S(8)),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(150, 20, 30),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        stop.FlatAppearance.BorderSize = 0;
        stop.Click += (s, e) => { if (onStop != null) onStop(); };

        Controls.Add(lbl);
        Controls.Add(stop);
        lbl.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) dragFrom = e.Location; };
        lbl.MouseMove += (s, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            Rectangle scr = Screen.FromControl(this).Bounds;
            // The new position is the old one plus the mouse movement since the press, clamped so
            // the whole strip stays inside the screen it is on.
            int nx = Math.Max(scr.Left, Math.Min(scr.Right - Width, Left + e.X - dragFrom.X));
            int ny = Math.Max(scr.Top, Math.Min(scr.Bottom - Height, Top + e.Y - dragFrom.Y));
            Location = new Point(nx, ny);
        };

        Rectangle area = Screen.PrimaryScreen.Bounds;
        // in alto al centro, come una barra di sistema, senza prendere il fuoco
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top);
        // arrotondata solo in basso
        int r = S(8);
        // The Region clips the window to square top corners and bottom corners rounded by r;
        // nothing is drawn outside it.
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddLine(0, 0, Width, 0);
        path.AddArc(Width - 2 * r, Height - 2 * r, 2 * r, 2 * r, 0, 90);
        path.AddArc(0, Height - 2 * r, 2 * r, 2 * r, 90, 90);
        path.CloseFigure();
        Region = new Region(path);
    }

    /// <summary>
    /// Returning true makes Show leave keyboard focus in the window the user was using.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
}
