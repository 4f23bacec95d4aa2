/*
 * A dialog that lets the user pick a replacement drive letter for a share whose requested letter
 * is already in use. The caller passes the share name, the wanted letter and the candidate
 * letters, shows the form, and then checks the DialogResult. If the result is OK, the caller reads
 * SelectedDriveLetter; if the user skipped, the result is Cancel.
 */
namespace SyvoNia.Forms;

/// <summary>
/// Fragt nach einem freien Laufwerksbuchstaben, wenn der gewünschte eines Shares belegt ist.
/// </summary>
public class DriveLetterDialog : Form
{
    /// <summary>
    /// The DropDownList style prevents free typing, so the selection is always one of the passed
    /// strings, or null when the list is empty.
    /// </summary>
    private readonly ComboBox cmbLetters;

    /// <summary>Gewählter Buchstabe (ohne Doppelpunkt) oder null.</summary>
    public string? SelectedDriveLetter => cmbLetters.SelectedItem as string;

    public DriveLetterDialog(string shareName, string originalLetter, List<string> availableLetters)
    {
        Text = "SyvoNia - Laufwerksbuchstabe belegt";
        Icon = Services.ResourceHelper.AppIcon;
        BackColor = Color.FromArgb(18, 18, 18);
        ForeColor = Color.FromArgb(200, 200, 200);
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 190);

        var lblInfo = new Label
        {
            Location = new Point(20, 15),
            Size = new Size(380, 70),
            Text = $"Die Freigabe „{shareName}“ soll als Laufwerk {originalLetter}: verbunden werden, " +
                   $"doch {originalLetter}: ist bereits belegt.\n\nBitte einen freien Buchstaben wählen:"
        };

        cmbLetters = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(20, 95),
            Size = new Size(120, 30),
            BackColor = Color.FromArgb(40, 40, 40),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        // Cast<object> is needed because AddRange takes an object array. SelectedItem then casts
        // back to the same string instances, and the caller's order is kept.
        cmbLetters.Items.AddRange(availableLetters.Cast<object>().ToArray());
        // The first letter is preselected so Enter confirms at once. With an empty list nothing is
        // selected and SelectedDriveLetter stays null.
        if (cmbLetters.Items.Count > 0) cmbLetters.SelectedIndex = 0;

        // Connect is disabled when no letters are offered, so the dialog can then only be skipped.
        var btnOk = new Button
        {
            Text = "Verbinden",
            DialogResult = DialogResult.OK,
            Location = new Point(180, 140),
            Size = new Size(110, 34),
            BackColor = Color.FromArgb(0, 120, 215),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Enabled = cmbLetters.Items.Count > 0
        };
        btnOk.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button
        {
            Text = "Überspringen",
            DialogResult = DialogResult.Cancel,
            Location = new Point(295, 140),
            Size = new Size(110, 34),
            BackColor = Color.FromArgb(60, 60, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        btnCancel.FlatAppearance.BorderSize = 0;

        Controls.Add(lblInfo);
        Controls.Add(cmbLetters);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        // Enter is routed to Connect and Escape to Skip, which closes the dialog with Cancel.
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }
}
