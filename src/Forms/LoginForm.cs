/*
 * Login window that restores server, user name and optional saved password from AppSettings, then
 * connects through RcloneService.ConnectWithProgressAsync with a progress reporter and a
 * drive-letter callback. Checkbox handlers keep a chain: auto-connect requires save-login, and
 * autostart requires auto-connect. A connect that mounts at least one drive fills MountedDrives,
 * saves settings and closes with DialogResult.OK; any other outcome keeps the form open and shows
 * an error in lblStatus.
 */
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Forms;

/// <summary>
/// Login-Formular mit vereinheitlichtem Design und Fortschrittsanzeige
/// </summary>
public class LoginForm : Form
{
    /// <summary>
    /// Shared settings object: LoadSettings reads it once at startup, and SaveSettings writes it
    /// back only after a successful connect.
    /// </summary>
    private readonly AppSettings _settings;

    private System.ComponentModel.IContainer? components = null;
    private Panel pnlLogo;
    private PictureBox pictureBox1;
    private TextBox txtServer;
    private TextBox txtUsername;
    private TextBox txtPassword;
    private Label lblServer;
    private Label lblUsername;
    private Label lblPassword;
    private CheckBox chkSaveLogin;
    private CheckBox chkAutoConnect;
    private CheckBox chkAutoStart;
    private CheckBox chkDebugMode;
    private Button btnConnect;
    private Label lblStatus;
    private ProgressBar progressBar;
    
    public string ServerUrl => txtServer.Text.Trim();
    public string Username => txtUsername.Text;
    public string Password => txtPassword.Text;
    /// <summary>
    /// Filled only just before the form closes with OK, so the caller should read it only in that
    /// case.
    /// </summary>
    public List<MountedDrive> MountedDrives { get; } = [];

    public LoginForm(AppSettings settings)
    {
        _settings = settings;
        // Must run before LoadSettings, which writes into the controls created here.
        InitializeComponent();
        Icon = ResourceHelper.AppIcon;

        LoadSettings();
    }

    private void LoadSettings()
    {
        txtServer.Text = _settings.ServerUrl;
        txtUsername.Text = _settings.Username;
        chkDebugMode.Checked = _settings.DebugMode;
        
        // Aktiviere Debug-Log wenn im Settings gesetzt
        if (_settings.DebugMode)
        {
            DebugLogger.SetEnabled(true);
            AppLogger.Log("[DEBUG] Debug-Modus aus Einstellungen aktiviert");
        }

        // Checking chkSaveLogin and chkAutoConnect here also fires their CheckedChanged handlers,
        // which set the same Enabled states.
        if (_settings.SaveLogin)
        {
            txtPassword.Text = _settings.DecryptPassword();
            chkSaveLogin.Checked = true;
            chkAutoConnect.Enabled = true;
            chkAutoConnect.Checked = _settings.AutoConnect;
            chkAutoStart.Enabled = _settings.AutoConnect;
            chkAutoStart.Checked = _settings.AutoStart;
        }
    }

    private void SaveSettings()
    {
        _settings.ServerUrl = txtServer.Text;
        _settings.Username = txtUsername.Text;
        _settings.SaveLogin = chkSaveLogin.Checked;
        _settings.AutoConnect = chkAutoConnect.Checked;
        _settings.AutoStart = chkAutoStart.Checked;
        _settings.DebugMode = chkDebugMode.Checked;

        // With save-login off, the stored password is cleared so no old credentials remain.
        if (chkSaveLogin.Checked)
            _settings.EncryptPassword(txtPassword.Text);
        else
            _settings.EncryptedPassword = "";

        _settings.Save();
        // Receives the checkbox state on every save, so false is passed when autostart is
        // unchecked.
        WindowsConfig.SetAutoStart(chkAutoStart.Checked);
    }

    /// <summary>
    /// Unchecking clears chkAutoConnect, whose own handler then also clears and disables
    /// chkAutoStart.
    /// </summary>
    private void chkSaveLogin_CheckedChanged(object? sender, EventArgs e)
    {
        chkAutoConnect.Enabled = chkSaveLogin.Checked;
        if (!chkSaveLogin.Checked)
        {
            chkAutoConnect.Checked = false;
            chkAutoStart.Checked = false;
        }
    }

    private void chkAutoConnect_CheckedChanged(object? sender, EventArgs e)
    {
        chkAutoStart.Enabled = chkAutoConnect.Checked;
        if (!chkAutoConnect.Checked)
            chkAutoStart.Checked = false;
    }
    
    /// <summary>
    /// Turns debug logging on or off right away, not only on connect, and uses lblStatus as a hint
    /// that later progress or errors overwrite.
    /// </summary>
    private void chkDebugMode_CheckedChanged(object? sender, EventArgs e)
    {
        DebugLogger.SetEnabled(chkDebugMode.Checked);
        
        if (chkDebugMode.Checked)
        {
            lblStatus.ForeColor = Color.FromArgb(255, 200, 100);
            lblStatus.Text = "🐛 Debug-Modus aktiv - Alle Operationen werden protokolliert";
            lblStatus.Visible = true;
        }
        else
        {
            lblStatus.Visible = false;
        }
    }

    /// <summary>
    /// Runs as async void, so every exception is caught here and shown instead of escaping. It is
    /// also called from txtPassword_KeyDown.
    /// </summary>
    private async void btnConnect_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtUsername.Text) || string.IsNullOrWhiteSpace(txtPassword.Text))
        {
            ShowError("Bitte Benutzername und Passwort eingeben.");
            return;
        }
        
        // Debug-Log auf Wunsch aktivieren
        if (chkDebugMode.Checked && !DebugLogger.IsEnabled)
        {
            DebugLogger.SetEnabled(true);
        }

        // Disabling the button and inputs while awaiting prevents a second connect from starting
        // in parallel.
        SetConnectingState(true);
        UpdateProgress(0, "Verbindung wird hergestellt...");

        try
        {
            // Progress<T> is created on the UI thread, so its callbacks are posted back there.
            var progress = new Progress<ConnectProgress>(p => 
            {
                UpdateProgress(p.Percentage, p.Status);
            });

            // The service may call this from a worker thread; Invoke blocks until the modal dialog
            // closes, so result is set before it is returned. Null means no letter was chosen.
            RcloneService.DriveLetterSelectionCallback dialogCallback = (shareName, originalLetter, availableLetters) =>
            {
                // Dialog im UI-Thread ausführen
                string? result = null;
                if (InvokeRequired)
                {
                    Invoke(new Action(() => result = ShowDriveLetterDialog(shareName, originalLetter, availableLetters)));
                }
                else
                {
                    result = ShowDriveLetterDialog(shareName, originalLetter, availableLetters);
                }
                return result;
            };

            var drives = await RcloneService.ConnectWithProgressAsync(
                txtServer.Text.Trim(),
                txtUsername.Text,
                txtPassword.Text,
                progress,
                dialogCallback);

            // A result with zero drives counts as a failed login.
            if (drives.Count > 0)
            {
                UpdateProgress(100, $"✓ {drives.Count} Laufwerk(e) verbunden");
                // Short pause so the 100% state is visible before the form closes.
                await Task.Delay(500);

                MountedDrives.Clear();
                MountedDrives.AddRange(drives);
                SaveSettings();
                
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                ShowError("Anmeldung fehlgeschlagen.\nBitte Benutzername und Passwort prüfen.");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "btnConnect_Click");
            ShowError($"Verbindungsfehler:\n{ex.Message}");
        }
    }

    private string? ShowDriveLetterDialog(string shareName, string originalLetter, List<string> availableLetters)
    {
        using var dialog = new DriveLetterDialog(shareName, originalLetter, availableLetters);
        // Returns the letter only if the dialog ends with OK and a non-empty selection; otherwise
        // returns null.
        return dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedDriveLetter) ? dialog.SelectedDriveLetter : null;
    }

    private void SetConnectingState(bool connecting)
    {
        btnConnect.Enabled = !connecting;
        txtServer.Enabled = !connecting;
        txtUsername.Enabled = !connecting;
        txtPassword.Enabled = !connecting;
        chkSaveLogin.Enabled = !connecting;
        // When inputs are re-enabled, the dependent checkboxes become enabled only if their
        // prerequisite box is checked.
        chkAutoConnect.Enabled = !connecting && chkSaveLogin.Checked;
        chkAutoStart.Enabled = !connecting && chkAutoConnect.Checked;
        chkDebugMode.Enabled = !connecting;

        progressBar.Visible = connecting;
        progressBar.Value = 0;

        if (!connecting)
        {
            btnConnect.Text = "VERBINDEN";
            if (!chkDebugMode.Checked)
                lblStatus.Visible = false;
        }
    }

    private void UpdateProgress(int percentage, string status)
    {
        // Re-enters itself on the UI thread, because progress may be reported from other threads.
        if (InvokeRequired)
        {
            Invoke(() => UpdateProgress(percentage, status));
            return;
        }

        // Clamps values above 100 to the bar's default maximum.
        progressBar.Value = Math.Min(percentage, 100);
        btnConnect.Text = status;
        
        // With debug on, a 0% update leaves the debug hint visible. Otherwise the percentage is
        // shown: for example, 40 shows "40%", while 0 hides the label.
        if (!chkDebugMode.Checked || percentage > 0)
        {
            lblStatus.ForeColor = Color.FromArgb(100, 180, 255);
            lblStatus.Text = $"{percentage}%";
            lblStatus.Visible = percentage > 0;
        }
    }

    private void ShowError(string message)
    {
        // The state is reset first, so the message written next is not hidden by the reset.
        SetConnectingState(false);
        lblStatus.ForeColor = Color.FromArgb(255, 100, 100);
        lblStatus.Text = message;
        lblStatus.Visible = true;
    }

    private void txtPassword_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter in the password box runs the same connect path, including its empty-field check.
        if (e.KeyCode == Keys.Enter)
            btnConnect_Click(sender, e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and lays out the controls and wires their event handlers. chkAutoConnect and
    /// chkAutoStart start disabled until LoadSettings or the handlers enable them, and the server
    /// text set here is replaced by LoadSettings.
    /// </summary>
    private void InitializeComponent()
    {
        pnlLogo = new Panel();
        pictureBox1 = new PictureBox();
        txtServer = new TextBox();
        txtUsername = new TextBox();
        txtPassword = new TextBox();
        lblServer = new Label();
        lblUsername = new Label();
        lblPassword = new Label();
        chkSaveLogin = new CheckBox();
        chkAutoConnect = new CheckBox();
        chkAutoStart = new CheckBox();
        chkDebugMode = new CheckBox();
        btnConnect = new Button();
        lblStatus = new Label();
        progressBar = new ProgressBar();
        pnlLogo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
        SuspendLayout();
        // 
        // pnlLogo
        // 
        pnlLogo.BackColor = Color.Black;
        pnlLogo.Controls.Add(pictureBox1);
        pnlLogo.Location = new Point(0, 0);
        pnlLogo.Margin = new Padding(4);
        pnlLogo.Name = "pnlLogo";
        pnlLogo.Size = new Size(562, 250);
        pnlLogo.TabIndex = 0;
        // 
        // pictureBox1
        // 
        pictureBox1.Image = SyvoNia.Properties.Resources.icon_192;
        pictureBox1.Location = new Point(176, 20);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new Size(210, 210);
        pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
        pictureBox1.TabIndex = 0;
        pictureBox1.TabStop = false;
        // 
        // lblServer
        // 
        lblServer.ForeColor = Color.FromArgb(160, 160, 160);
        lblServer.Location = new Point(50, 275);
        lblServer.Margin = new Padding(4, 0, 4, 0);
        lblServer.Name = "lblServer";
        lblServer.Size = new Size(462, 25);
        lblServer.TabIndex = 1;
        lblServer.Text = "Server";
        // 
        // txtServer
        // 
        txtServer.BackColor = Color.FromArgb(40, 40, 40);
        txtServer.BorderStyle = BorderStyle.FixedSingle;
        txtServer.Font = new Font("Segoe UI", 11F);
        txtServer.ForeColor = Color.White;
        txtServer.Location = new Point(50, 302);
        txtServer.Margin = new Padding(4);
        txtServer.Name = "txtServer";
        txtServer.Size = new Size(462, 37);
        txtServer.TabIndex = 2;
        txtServer.Text = "https://drive.example";
        // 
        // lblUsername
        // 
        lblUsername.ForeColor = Color.FromArgb(160, 160, 160);
        lblUsername.Location = new Point(50, 362);
        lblUsername.Margin = new Padding(4, 0, 4, 0);
        lblUsername.Name = "lblUsername";
        lblUsername.Size = new Size(462, 25);
        lblUsername.TabIndex = 3;
        lblUsername.Text = "Benutzername";
        // 
        // txtUsername
        // 
        txtUsername.BackColor = Color.FromArgb(40, 40, 40);
        txtUsername.BorderStyle = BorderStyle.FixedSingle;
        txtUsername.Font = new Font("Segoe UI", 11F);
        txtUsername.ForeColor = Color.White;
        txtUsername.Location = new Point(50, 390);
        txtUsername.Margin = new Padding(4);
        txtUsername.Name = "txtUsername";
        txtUsername.Size = new Size(462, 37);
        txtUsername.TabIndex = 4;
        // 
        // lblPassword
        // 
        lblPassword.ForeColor = Color.FromArgb(160, 160, 160);
        lblPassword.Location = new Point(50, 450);
        lblPassword.Margin = new Padding(4, 0, 4, 0);
        lblPassword.Name = "lblPassword";
        lblPassword.Size = new Size(462, 25);
        lblPassword.TabIndex = 5;
        lblPassword.Text = "Passwort";
        // 
        // txtPassword
        // 
        txtPassword.BackColor = Color.FromArgb(40, 40, 40);
        txtPassword.BorderStyle = BorderStyle.FixedSingle;
        txtPassword.Font = new Font("Segoe UI", 11F);
        txtPassword.ForeColor = Color.White;
        txtPassword.Location = new Point(50, 478);
        txtPassword.Margin = new Padding(4);
        txtPassword.Name = "txtPassword";
        txtPassword.PasswordChar = '●';
        txtPassword.Size = new Size(462, 37);
        txtPassword.TabIndex = 6;
        txtPassword.KeyDown += txtPassword_KeyDown;
        // 
        // chkSaveLogin
        // 
        chkSaveLogin.FlatStyle = FlatStyle.Flat;
        chkSaveLogin.ForeColor = Color.FromArgb(200, 200, 200);
        chkSaveLogin.Location = new Point(50, 538);
        chkSaveLogin.Margin = new Padding(4);
        chkSaveLogin.Name = "chkSaveLogin";
        chkSaveLogin.Size = new Size(462, 31);
        chkSaveLogin.TabIndex = 7;
        chkSaveLogin.Text = "  Anmeldedaten speichern";
        chkSaveLogin.CheckedChanged += chkSaveLogin_CheckedChanged;
        // 
        // chkAutoConnect
        // 
        chkAutoConnect.Enabled = false;
        chkAutoConnect.FlatStyle = FlatStyle.Flat;
        chkAutoConnect.ForeColor = Color.FromArgb(200, 200, 200);
        chkAutoConnect.Location = new Point(50, 572);
        chkAutoConnect.Margin = new Padding(4);
        chkAutoConnect.Name = "chkAutoConnect";
        chkAutoConnect.Size = new Size(462, 31);
        chkAutoConnect.TabIndex = 8;
        chkAutoConnect.Text = "  Automatisch verbinden";
        chkAutoConnect.CheckedChanged += chkAutoConnect_CheckedChanged;
        // 
        // chkAutoStart
        // 
        chkAutoStart.Enabled = false;
        chkAutoStart.FlatStyle = FlatStyle.Flat;
        chkAutoStart.ForeColor = Color.FromArgb(200, 200, 200);
        chkAutoStart.Location = new Point(50, 606);
        chkAutoStart.Margin = new Padding(4);
        chkAutoStart.Name = "chkAutoStart";
        chkAutoStart.Size = new Size(462, 31);
        chkAutoStart.TabIndex = 9;
        chkAutoStart.Text = "  Mit Windows starten";
        // 
        // chkDebugMode
        // 
        chkDebugMode.FlatStyle = FlatStyle.Flat;
        chkDebugMode.ForeColor = Color.FromArgb(255, 200, 100);
        chkDebugMode.Location = new Point(50, 640);
        chkDebugMode.Margin = new Padding(4);
        chkDebugMode.Name = "chkDebugMode";
        chkDebugMode.Size = new Size(462, 31);
        chkDebugMode.TabIndex = 10;
        chkDebugMode.Text = "  🐛 Debug-Modus (für Fehlersuche)";
        chkDebugMode.CheckedChanged += chkDebugMode_CheckedChanged;
        // 
        // progressBar
        // 
        progressBar.Location = new Point(50, 688);
        progressBar.Margin = new Padding(4);
        progressBar.Name = "progressBar";
        progressBar.Size = new Size(462, 12);
        progressBar.Style = ProgressBarStyle.Continuous;
        progressBar.TabIndex = 11;
        progressBar.Visible = false;
        progressBar.ForeColor = Color.FromArgb(0, 120, 215);
        // 
        // btnConnect
        // 
        btnConnect.BackColor = Color.FromArgb(0, 120, 215);
        btnConnect.Cursor = Cursors.Hand;
        btnConnect.FlatAppearance.BorderSize = 0;
        btnConnect.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 140, 235);
        btnConnect.FlatStyle = FlatStyle.Flat;
        btnConnect.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        btnConnect.ForeColor = Color.White;
        btnConnect.Location = new Point(50, 708);
        btnConnect.Margin = new Padding(4);
        btnConnect.Name = "btnConnect";
        btnConnect.Size = new Size(462, 62);
        btnConnect.TabIndex = 12;
        btnConnect.Text = "VERBINDEN";
        btnConnect.UseVisualStyleBackColor = false;
        btnConnect.Click += btnConnect_Click;
        // 
        // lblStatus
        // 
        lblStatus.ForeColor = Color.FromArgb(255, 100, 100);
        lblStatus.Location = new Point(50, 782);
        lblStatus.Margin = new Padding(4, 0, 4, 0);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(462, 75);
        lblStatus.TabIndex = 13;
        lblStatus.TextAlign = ContentAlignment.TopCenter;
        lblStatus.Visible = false;
        // 
        // LoginForm
        // 
        AutoScaleDimensions = new SizeF(10F, 25F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(18, 18, 18);
        ClientSize = new Size(562, 880);
        Controls.Add(pnlLogo);
        Controls.Add(lblServer);
        Controls.Add(txtServer);
        Controls.Add(lblUsername);
        Controls.Add(txtUsername);
        Controls.Add(lblPassword);
        Controls.Add(txtPassword);
        Controls.Add(chkSaveLogin);
        Controls.Add(chkAutoConnect);
        Controls.Add(chkAutoStart);
        Controls.Add(chkDebugMode);
        Controls.Add(progressBar);
        Controls.Add(btnConnect);
        Controls.Add(lblStatus);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Margin = new Padding(4);
        MaximizeBox = false;
        Name = "LoginForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "SyvoNia";
        pnlLogo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
