/*
 * Modal choice dialog: the caller reads Result after ShowDialog. Install means install or update,
 * and Once means run without touching the installation. The wording and the main button change
 * when Installer.IsInstalled finds the exe already in Program Files.
 */
using System.Drawing;
using System.Windows.Forms;

internal class SetupForm : Form
{
    public enum Choice { None, Install, Once }
    /// <summary>
    /// Only the two buttons set this, so closing the window with the title-bar X leaves it at None.
    /// </summary>
    public Choice Result = Choice.None;

    public SetupForm()
    {
        Text = "RemoteAssist";
        ClientSize = new Size(470, 260);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        // Read once, at construction, so the text doesn't change if the installation state changes
        // while the dialog is open.
        bool installed = Installer.IsInstalled;
        var title = new Label
        {
            Text = installed ? "Aggiorna RemoteAssist" : "Installa RemoteAssist",
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            Location = new Point(24, 22),
            Size = new Size(420, 32)
        };
        var text = new Label
        {
            Text = installed
                ? "RemoteAssist è già installato su questo computer.\n\n" +
                  "Puoi aggiornarlo all'ultima versione, oppure usarlo una sola volta\n" +
                  "senza toccare l'installazione esistente."
                : "Installando l'app, il tuo tecnico potrà assisterti quando serve,\n" +
                  "anche se non sei davanti al computer.\n\n" +
                  "Vedrai sempre una striscia rossa quando qualcuno è collegato,\n" +
                  "e potrai disinstallarla quando vuoi da \"App e funzionalità\".",
            Location = new Point(26, 62),
            Size = new Size(420, 105),
            Font = new Font("Segoe UI", 9.5f)
        };
        var install = new Button
        {
            Text = installed ? "Aggiorna e avvia" : "Installa su questo computer",
            Location = new Point(26, 180),
            Size = new Size(250, 38),
            BackColor = Color.FromArgb(76, 141, 255),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        install.FlatAppearance.BorderSize = 0;
        install.Click += (s, e) => { Result = Choice.Install; DialogResult = DialogResult.OK; };
        var once = new Button
        {
            Text = "Solo questa volta",
            Location = new Point(288, 180),
            Size = new Size(156, 38),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.5f)
        };
        once.Click += (s, e) => { Result = Choice.Once; DialogResult = DialogResult.OK; };

        Controls.Add(title); Controls.Add(text); Controls.Add(install); Controls.Add(once);
        // Enter triggers install. No CancelButton is set, so Esc doesn't close the dialog, and the
        // X is the only way out without choosing.
        AcceptButton = install;
    }
}
