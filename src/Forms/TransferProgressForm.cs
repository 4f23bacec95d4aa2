/*
 * Shows the progress of one file transfer in a small always-on-top tool window at the bottom right
 * of the primary screen. UpdateProgress can be called from any thread: it moves itself onto the UI
 * thread, records the job group, file name and port of the transfer it is showing, fills the
 * labels and shows the window. The cancel button asks for confirmation, then raises
 * CancelRequested with those recorded values. Closing by the user only hides the window, so the
 * same instance can be shown again by later updates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Forms
{
    /// <summary>
    /// Fenster zur Anzeige des Übertragungsfortschritts (Up- & Downloads).
    /// Unten rechts positioniert mit Abbruch-Button.
    /// </summary>
    public class TransferProgressForm : Form
    {
        /// <summary>
        /// Event: Wird ausgelöst wenn der Nutzer den Abbruch bestätigt.
        /// Parameter: jobGroup, fileName, rcPort
        /// </summary>
        public event Action<string, string, int>? CancelRequested;

        /// <summary>
        /// These fields identify the transfer last passed to UpdateProgress. BtnCancel_Click reads
        /// them, so a cancel always targets the most recently displayed transfer.
        /// </summary>
        private string? _currentJobGroup;
        private string? _currentFileName;
        private int _currentRcPort;

        private System.ComponentModel.IContainer? components;
        private Label lblDirection = null!;
        private Label lblFileName = null!;
        private Label lblDrive = null!;
        private Label lblProgress = null!;
        private ProgressBar progressBar = null!;
        private Label lblPercent = null!;
        private Label lblSpeed = null!;
        private Button btnCancel = null!;

        public TransferProgressForm()
        {
            InitializeComponent();

            // Position unten rechts
            var workingArea = Screen.PrimaryScreen!.WorkingArea;
            // Width and Height are only final after InitializeComponent, which is why this runs
            // afterwards. The working area excludes the taskbar, and the window keeps a 10-pixel
            // margin from its right and bottom edges.
            Location = new Point(
                workingArea.Right - Width - 10,
                workingArea.Bottom - Height - 10
            );

            // Fenster-Handle gleich im erzeugenden UI-Thread anlegen: sonst meldet InvokeRequired
            // vor dem ersten Show false, und ein Aufruf aus einem Pool-Thread baut das Fenster dort.
            CreateHandle();
        }

        /// <summary>
        /// Aktualisiert die Anzeige mit den neuesten Daten.
        /// </summary>
        public void UpdateProgress(TransferInfo transfer, string driveName, int rcPort)
        {
            // Invoke is synchronous, so the calling thread waits until the UI thread has applied
            // the update. This depends on the handle created in the constructor.
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateProgress(transfer, driveName, rcPort)));
                return;
            }

            // Speichere für Abbruch
            _currentJobGroup = transfer.Group;
            _currentFileName = transfer.Name;
            _currentRcPort = rcPort;

            // Dateiname extrahieren
            string fileName = System.IO.Path.GetFileName(transfer.Name);
            
            // MB berechnen
            double totalMB = transfer.Size / 1024.0 / 1024.0;
            double doneMB = transfer.Bytes / 1024.0 / 1024.0;
            // Speed is treated as bytes per second; for example, 5242880 shows as "5.0 MB/s".
            double speedMB = transfer.Speed / 1024.0 / 1024.0;

            // Geschwindigkeit formatieren
            string speedText = $"{speedMB:F1} MB/s";
            
            // Restzeit berechnen
            string etaText = "";
            // Without this guard a zero speed would divide by zero, so the remaining-time text
            // stays empty instead.
            if (transfer.Speed > 0)
            {
                double remainingBytes = transfer.Size - transfer.Bytes;
                double remainingSeconds = remainingBytes / transfer.Speed;
                
                // For example, 1,000,000,000 remaining bytes at 10,000,000 bytes per second gives
                // 100 seconds, which falls into the minutes branch and shows "ca. 2 Min." (100 /
                // 60 = 1.67, rounded).
                if (remainingSeconds < 60)
                    etaText = $"  •  ca. {remainingSeconds:F0} Sek. verbleibend";
                else if (remainingSeconds < 3600)
                    etaText = $"  •  ca. {remainingSeconds / 60:F0} Min. verbleibend";
                else
                    etaText = $"  •  ca. {remainingSeconds / 3600:F1} Std. verbleibend";
            }

            // Richtung bestimmen
            string direction = transfer.IsUpload ? "↑ Hochladen" : "↓ Herunterladen";

            // UI aktualisieren
            lblDirection.Text = direction;
            lblDirection.ForeColor = transfer.IsUpload ? Color.FromArgb(100, 200, 255) : Color.FromArgb(100, 255, 150);
            lblFileName.Text = fileName;
            lblDrive.Text = (transfer.IsUpload ? "Nach" : "Von") + ": " + driveName;
            lblProgress.Text = $"{doneMB:F1} MB von {totalMB:F1} MB";
            lblSpeed.Text = $"{speedText}{etaText}";
            // ProgressBar.Value throws outside its default 0 to 100 range, so the value is clamped
            // here.
            progressBar.Value = Math.Max(0, Math.Min(transfer.Percentage, 100));
            // The label shows the unclamped percentage, so it can read outside 0 to 100 even when
            // the bar cannot.
            lblPercent.Text = $"{transfer.Percentage}%";
            
            // Abbruch-Button aktivieren
            btnCancel.Enabled = true;

            // Fenster anzeigen falls noch nicht sichtbar
            if (!Visible)
                Show();
        }

        /// <summary>
        /// Alte Signatur für Kompatibilität
        /// </summary>
        public void UpdateProgress(TransferInfo transfer, string driveName)
        {
            // Callers without a port pass 0, and that 0 is what CancelRequested later receives.
            UpdateProgress(transfer, driveName, 0);
        }

        private void BtnCancel_Click(object? sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Möchten Sie die Übertragung von\n\"" + System.IO.Path.GetFileName(_currentFileName) + "\"\nwirklich abbrechen?\n\nDie Datei wird möglicherweise unvollständig sein.",
                "Transfer abbrechen",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            if (result == DialogResult.Yes)
            {
                // Null fields become empty strings, for example when cancel is clicked before any
                // update. The next UpdateProgress overwrites this status text and enables the
                // button again.
                CancelRequested?.Invoke(_currentJobGroup ?? "", _currentFileName ?? "", _currentRcPort);
                lblSpeed.Text = "Wird abgebrochen...";
                lblSpeed.ForeColor = Color.FromArgb(255, 150, 100);
                btnCancel.Enabled = false;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Fenster nur verstecken, nicht schließen (wenn User X klickt)
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling the close keeps the form and its handle alive, so later updates can
                // Show it again. Other close reasons, such as the application shutting down, go
                // through normally.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed pixel layout. The placeholder texts are replaced by the first
        /// UpdateProgress call.
        /// </summary>
        private void InitializeComponent()
        {
            lblDirection = new Label();
            lblFileName = new Label();
            lblDrive = new Label();
            lblProgress = new Label();
            progressBar = new ProgressBar();
            lblPercent = new Label();
            lblSpeed = new Label();
            btnCancel = new Button();
            SuspendLayout();

            // Formular
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(30, 30, 30);
            ClientSize = new Size(420, 210);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TransferProgressForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "SyvoNia - Übertragung";
            TopMost = true;
            Icon = ResourceHelper.AppIcon;
            Padding = new Padding(15);

            // lblDirection
            lblDirection.Font = new Font("Segoe UI", 9F);
            lblDirection.ForeColor = Color.FromArgb(100, 255, 150);
            lblDirection.Location = new Point(15, 12);
            lblDirection.Name = "lblDirection";
            lblDirection.Size = new Size(120, 20);
            lblDirection.Text = "↓ Herunterladen";

            // lblFileName
            lblFileName.AutoEllipsis = true;
            lblFileName.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            lblFileName.ForeColor = Color.White;
            lblFileName.Location = new Point(15, 32);
            lblFileName.Name = "lblFileName";
            lblFileName.Size = new Size(390, 28);
            lblFileName.Text = "Dateiname.exe";

            // lblDrive
            lblDrive.ForeColor = Color.FromArgb(180, 180, 180);
            lblDrive.Location = new Point(15, 62);
            lblDrive.Name = "lblDrive";
            lblDrive.Size = new Size(390, 22);
            lblDrive.Text = "Von: Musterlaufwerk";

            // lblProgress
            lblProgress.ForeColor = Color.FromArgb(200, 200, 200);
            lblProgress.Location = new Point(15, 92);
            lblProgress.Name = "lblProgress";
            lblProgress.Size = new Size(300, 22);
            lblProgress.Text = "0 MB von 100 MB";

            // lblPercent
            lblPercent.ForeColor = Color.FromArgb(0, 200, 100);
            lblPercent.Location = new Point(330, 92);
            lblPercent.Name = "lblPercent";
            lblPercent.Size = new Size(75, 22);
            lblPercent.Text = "0%";
            lblPercent.TextAlign = ContentAlignment.TopRight;

            // progressBar
            progressBar.Location = new Point(15, 120);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(390, 25);
            progressBar.Style = ProgressBarStyle.Continuous;

            // lblSpeed
            lblSpeed.ForeColor = Color.FromArgb(0, 180, 220);
            lblSpeed.Location = new Point(15, 155);
            lblSpeed.Name = "lblSpeed";
            lblSpeed.Size = new Size(280, 25);
            lblSpeed.Text = "0 MB/s  •  Berechne...";

            // btnCancel
            btnCancel.BackColor = Color.FromArgb(180, 60, 60);
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 80, 80);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Font = new Font("Segoe UI", 9F);
            btnCancel.ForeColor = Color.White;
            btnCancel.Location = new Point(305, 152);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(100, 32);
            btnCancel.Text = "Abbrechen";
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += BtnCancel_Click;

            Controls.Add(lblDirection);
            Controls.Add(lblFileName);
            Controls.Add(lblDrive);
            Controls.Add(lblProgress);
            Controls.Add(lblPercent);
            Controls.Add(progressBar);
            Controls.Add(lblSpeed);
            Controls.Add(btnCancel);
            ResumeLayout(false);
        }
    }
}
