/*
 * Small borderless, always-on-top window at the bottom right of the primary screen's working area
 * (above the tray) with the technician's latest chat messages. A click on it or on Apri la chat
 * calls the onOpen callback given by the owner; × closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Avviso dei messaggi del tecnico quando la finestra non è in primo piano.
internal class ChatPopup : Form
{
    // quanti messaggi restano visibili, il più recente in fondo
    private const int Max = 3;
    private readonly List<string> messages = new List<string>();
    private readonly Label text;

    public ChatPopup(Action onOpen)
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(15, 17, 23);
        StartPosition = FormStartPosition.Manual;

        // i valori in DIP vanno moltiplicati per lo scaling di sistema
        float k;
        using (Graphics g = CreateGraphics()) k = g.DpiX / 96f;
        Func<int, int> S = (v) => (int)Math.Round(v * k);
        Size = new Size(S(320), S(150));

        var title = new Label
        {
            Text = "Messaggio dal tecnico",
            ForeColor = Color.FromArgb(76, 141, 255),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Location = new Point(S(12), S(8)),
            Size = new Size(Width - S(48), S(22)),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var close = new Label
        {
            Text = "×",
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Location = new Point(Width - S(32), S(4)),
            Size = new Size(S(28), S(26)),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand
        };
        text = new Label
        {
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f),
            Location = new Point(S(12), S(32)),
            Size = new Size(Width - S(24), Height - S(32) - S(44)),
            AutoEllipsis = true
        };
        var open = new Button
        {
            Text = "Apri la chat",
            Location = new Point(Width - S(112) - S(12), Height - S(38)),
            Size = new Size(S(112), S(28)),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(76, 141, 255),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        open.FlatAppearance.BorderSize = 0;

        EventHandler openChat = (s, e) => { if (onOpen != null) onOpen(); };
        open.Click += openChat;
        title.Click += openChat;
        text.Click += openChat;
        Click += openChat;
        close.Click += (s, e) => Close();
        Controls.Add(title);
        Controls.Add(close);
        Controls.Add(text);
        Controls.Add(open);

        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // in basso a destra, sopra la tray
        Location = new Point(area.Right - Width - S(12), area.Bottom - Height - S(12));
    }

    /// <summary>Aggiunge il messaggio in fondo a quelli mostrati e mostra l'avviso.</summary>
    public void Add(string message)
    {
        messages.Add(message);
        if (messages.Count > Max) messages.RemoveAt(0);
        text.Text = string.Join("\n", messages);
        if (!Visible) Show();
    }

    /// <summary>
    /// Returning true makes Show leave keyboard focus in the window the user was using.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
}
