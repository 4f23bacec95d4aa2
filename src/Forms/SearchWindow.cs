/*
 * Lets the user type part of a file name, sends it to the server's search endpoint over HTTP with
 * Basic authentication, and lists only the hits whose share appears in the drive list passed to
 * the constructor. Each keystroke restarts a 300 ms timer. The timer tick, or Enter, calls
 * PerformSearchAsync, which cancels any earlier search through the shared CancellationTokenSource,
 * awaits SearchAsync, filters by share and fills the list view. Every row keeps its
 * SearchResultItem in Tag. Sorting, opening, the context menu and path copying read the item back
 * from the row and map its share to a drive letter to build a local Windows path.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Forms;

/// <summary>
/// Suchfenster für Dateien auf WebDAV-Servern
/// </summary>
public class SearchWindow : Form
{
    /// <summary>
    /// These controls are created in InitializeComponents, which the constructor calls, so they are
    /// set before any event handler can run.
    /// </summary>
    private TextBox _searchBox = null!;
    private ListView _resultList = null!;
    private Label _statusLabel = null!;
    private System.Windows.Forms.Timer _debounceTimer = null!;

    private readonly string _serverUrl;
    private readonly string _username;
    private readonly string _password;
    private readonly List<MountedDrive> _drives;
    /// <summary>
    /// Case-insensitive set of the mounted share names, used only to filter server results.
    /// FindDriveForShare uses the same ordinal ignore-case rule, so any row that passes the filter
    /// also finds its drive.
    /// </summary>
    private readonly HashSet<string> _allowedShares;
    
    /// <summary>
    /// Belongs to the search currently in flight. It is replaced by each new search and cancelled
    /// by a too-short query, a newer search or closing the form.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Menu from the most recent right click, kept so it can be disposed when the next one is built
    /// or when the form closes.
    /// </summary>
    private ContextMenuStrip? _contextMenu;
    /// <summary>
    /// -1 means no column is sorted yet, so the first click on any column counts as choosing a new
    /// column.
    /// </summary>
    private int _sortColumn = -1;
    private bool _sortAscending = true;

    public SearchWindow(string serverUrl, string username, string password, List<MountedDrive> drives)
    {
        _serverUrl = serverUrl;
        _username = username;
        _password = password;
        _drives = drives;
        Icon = Services.ResourceHelper.AppIcon;
        
        // Nur Shares in der Suche berücksichtigen, die momentan als Laufwerk gemountet sind
        _allowedShares = new HashSet<string>(drives.Select(d => d.ShareName), StringComparer.OrdinalIgnoreCase);
        
        // InitializeComponents reads _drives.Count for the initial status text, so the fields
        // above must be assigned before this call.
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        Text = "SyvoNia - Suche";
        Size = new Size(800, 500);
        MinimumSize = new Size(600, 400);
        StartPosition = FormStartPosition.CenterScreen;

        // Search panel
        var searchPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            Padding = new Padding(10)
        };

        var searchIcon = new Label
        {
            Text = "🔍",
            AutoSize = true,
            Location = new Point(15, 15),
            Font = new Font("Segoe UI", 12f)
        };

        _searchBox = new TextBox
        {
            Location = new Point(45, 12),
            Size = new Size(700, 30),
            Font = new Font("Segoe UI", 11f),
            AccessibleDescription = "Dateiname eingeben... (mind. 2 Zeichen, Leerzeichen erlaubt)",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        // Typing does not search directly; it only restarts the debounce timer.
        _searchBox.TextChanged += SearchBox_TextChanged;
        _searchBox.KeyDown += SearchBox_KeyDown;

        searchPanel.Controls.Add(searchIcon);
        searchPanel.Controls.Add(_searchBox);

        // Result list
        _resultList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            Font = new Font("Segoe UI", 9f)
        };
        // Column order 0 to 4 must match the headers array in UpdateColumnHeaders, the indexes 2
        // and 3 in ResultList_ColumnClick and the switch in SearchResultComparer.Compare.
        _resultList.Columns.Add("Name", 280);
        _resultList.Columns.Add("Pfad", 250);
        _resultList.Columns.Add("Größe", 80, HorizontalAlignment.Right);
        _resultList.Columns.Add("Geändert", 130);
        _resultList.Columns.Add("Freigabe", 80);
        _resultList.DoubleClick += ResultList_DoubleClick;
        _resultList.KeyDown += ResultList_KeyDown;
        _resultList.MouseUp += ResultList_MouseUp;
        _resultList.ColumnClick += ResultList_ColumnClick;

        // Icons für Ordner/Dateien
        var imageList = new ImageList { ImageSize = new Size(16, 16) };
        // These keys are what each row's ImageKey refers to when results are added.
        imageList.Images.Add("folder", GetFolderIcon());
        imageList.Images.Add("file", GetFileIcon());
        _resultList.SmallImageList = imageList;

        // Status label
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 25,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
            Text = $"Suche in {_drives.Count} Laufwerk(en)...",
            BackColor = SystemColors.Control
        };

        // Debounce timer for live search
        _debounceTimer = new System.Windows.Forms.Timer
        {
            Interval = 300
        };
        // With a 300 ms interval the search runs only after typing pauses, not on every character.
        _debounceTimer.Tick += DebounceTimer_Tick;

        // The Fill list is added first so that it is docked last and takes only the space left
        // over by the top panel and the bottom status label.
        Controls.Add(_resultList);
        Controls.Add(searchPanel);
        Controls.Add(_statusLabel);
        
        Shown += (s, e) => _searchBox.Focus();
    }

    /// <summary>
    /// Stopping and restarting resets the interval. Typing "rep" quickly therefore triggers one
    /// search for "rep", not three.
    /// </summary>
    private void SearchBox_TextChanged(object? sender, EventArgs e)
    {
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>
    /// Enter searches at once, Down moves into the results with the first row selected, and Escape
    /// closes the window.
    /// </summary>
    private void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // The timer is stopped so a pending tick does not repeat the search Enter has just
            // started.
            _debounceTimer.Stop();
            // The task is discarded because PerformSearchAsync catches its own exceptions and
            // reports them in the status label.
            _ = PerformSearchAsync(_searchBox.Text);
            e.Handled = true;
            // SuppressKeyPress keeps the Enter key from also reaching the text box as a keystroke.
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Down && _resultList.Items.Count > 0)
        {
            _resultList.Focus();
            _resultList.Items[0].Selected = true;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            Close();
        }
    }

    private void DebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping on the first tick makes the timer fire once per pause instead of repeating
        // every 300 ms.
        _debounceTimer.Stop();
        _ = PerformSearchAsync(_searchBox.Text);
    }

    /// <summary>
    /// Runs on the UI thread, and the awaits resume there as well, so the list and label are
    /// updated directly. A query under two characters after trimming clears the list; for example,
    /// " a " becomes "a", which has length 1.
    /// </summary>
    private async Task PerformSearchAsync(string query)
    {
        var trimmedQuery = query.Trim();
        if (string.IsNullOrWhiteSpace(trimmedQuery) || trimmedQuery.Length < 2)
        {
            // Eine noch laufende Suche darf die gerade geleerte Liste nicht wieder füllen
            _searchCts?.Cancel();
            _resultList.Items.Clear();
            _statusLabel.Text = "Mindestens 2 Zeichen eingeben...";
            return;
        }

        // Cancel previous search
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        // The token is captured locally, so the checks below still refer to this search after a
        // newer one replaces _searchCts.
        var ct = _searchCts.Token;

        _statusLabel.Text = "Suche...";
        // The list is cleared before the request so old results are not shown while the new search
        // runs.
        _resultList.Items.Clear();
        DebugLogger.LogSearch("Start", trimmedQuery);

        var sw = Stopwatch.StartNew();
        try
        {
            var results = await SearchAsync(trimmedQuery, ct);
            sw.Stop();
            
            // A newer search or a short query may have cancelled this one while the request was
            // running. Returning here keeps its results out of the list that the newer call owns.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            DebugLogger.LogSearch("Server Response", trimmedQuery, results.Count);
            DebugLogger.Log($"Suche dauerte {sw.ElapsedMilliseconds}ms, {results.Count} Ergebnisse vom Server");

            // Filter nach verbundenen Freigaben
            var filteredResults = results.Where(r => _allowedShares.Contains(r.ShareName)).ToList();
            DebugLogger.LogSearch("Filtered", trimmedQuery, filteredResults.Count);

            // BeginUpdate suspends redrawing while rows are added. The finally block makes sure
            // EndUpdate runs even if building a row throws.
            _resultList.BeginUpdate();
            try
            {
                foreach (var result in filteredResults)
                {
                    // The Tag carries the whole result, so the comparer and the open, copy and
                    // menu actions can read it back from the row.
                    var item = new ListViewItem(result.FileName)
                    {
                        Tag = result,
                        ImageKey = result.IsFolder ? "folder" : "file"
                    };
                    item.SubItems.Add(result.FolderPath);
                    // Folders get an empty size cell; files show a size formatted by FormatSize.
                    item.SubItems.Add(result.IsFolder ? "" : FormatSize(result.FileSize));
                    item.SubItems.Add(result.ModifiedDate.ToString("dd.MM.yyyy HH:mm"));
                    item.SubItems.Add(result.ShareName);
                    _resultList.Items.Add(item);
                }
            }
            finally
            {
                _resultList.EndUpdate();
            }

            if (results.Count != filteredResults.Count)
            {
                _statusLabel.Text = $"{filteredResults.Count} Ergebnis(se) für \"{trimmedQuery}\" " +
                    $"({results.Count - filteredResults.Count} in anderen Freigaben ausgeblendet)";
            }
            else
            {
                _statusLabel.Text = $"{filteredResults.Count} Ergebnis(se) für \"{trimmedQuery}\"";
            }
        }
        catch (OperationCanceledException)
        {
            DebugLogger.LogSearch("Cancelled", trimmedQuery);
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, $"Search '{trimmedQuery}'");
            _statusLabel.Text = $"Fehler: {ex.Message}";
        }
    }

    /// <summary>
    /// A new HttpClient is created for each search and disposed when the method returns. It sends a
    /// GET with a Basic header holding "username:password" as UTF-8 bytes in Base64, and asks for
    /// at most 500 results.
    /// </summary>
    private async Task<List<SearchResultItem>> SearchAsync(string query, CancellationToken ct)
    {
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(30);
        
        var credentials = Encoding.UTF8.GetBytes($"{_username}:{_password}");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(credentials));

        // The query is escaped so spaces, ampersands and similar characters do not break the query
        // string.
        var encodedQuery = Uri.EscapeDataString(query);
        var url = $"{_serverUrl}/api/search?q={encodedQuery}&limit=500";
        
        DebugLogger.LogRequest("GET", url);
        
        var sw = Stopwatch.StartNew();
        var response = await http.GetAsync(url, ct);
        // The body is read before the status check so that error responses are logged too.
        var content = await response.Content.ReadAsStringAsync();
        sw.Stop();
        
        DebugLogger.LogResponse("GET", url, (int)response.StatusCode, content, sw.ElapsedMilliseconds);
        
        // Throws for a non-success status only after logging, so the server's error body still
        // reaches the log.
        response.EnsureSuccessStatusCode();
        
        // Case-insensitive matching lets JSON property names in any casing bind to the PascalCase
        // properties.
        var searchResponse = JsonSerializer.Deserialize<SearchResponse>(content, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // A JSON body of null produces a null response, which becomes an empty list here.
        return searchResponse?.Results ?? new List<SearchResultItem>();
    }

    // Sortierung durch Klick auf Spaltenüberschrift
    private void ResultList_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Clicking the same column flips the direction. A new column starts descending for Größe
        // and Geändert and ascending otherwise. Example: Größe gives descending, a second click
        // gives ascending, then Name gives ascending.
        if (e.Column == _sortColumn)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = e.Column;
            // Größe und Datum zuerst absteigend sortieren
            _sortAscending = e.Column switch
            {
                2 => false,
                3 => false,
                _ => true
            };
        }
        
        // Spalten-Header mit Sortierrichtung aktualisieren
        UpdateColumnHeaders();
        
        // ListView sortieren
        _resultList.ListViewItemSorter = new SearchResultComparer(e.Column, _sortAscending);
        _resultList.Sort();
    }
    
    /// <summary>
    /// Rebuilds every header from the fixed names, so the arrow disappears from the column that was
    /// sorted before.
    /// </summary>
    private void UpdateColumnHeaders()
    {
        var headers = new[] { "Name", "Pfad", "Größe", "Geändert", "Freigabe" };
        for (int i = 0; i < _resultList.Columns.Count; i++)
        {
            if (i == _sortColumn)
            {
                var arrow = _sortAscending ? " ▲" : " ▼";
                _resultList.Columns[i].Text = headers[i] + arrow;
            }
            else
            {
                _resultList.Columns[i].Text = headers[i];
            }
        }
    }

    private void ResultList_DoubleClick(object? sender, EventArgs e)
    {
        OpenSelectedItem();
    }

    private void ResultList_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            OpenSelectedItem();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            _searchBox.Focus();
            e.Handled = true;
        }
    }

    private void ResultList_MouseUp(object? sender, MouseEventArgs e)
    {
        // The menu is shown only when a row is selected, because it acts on that row's item.
        if (e.Button == MouseButtons.Right && _resultList.SelectedItems.Count > 0)
        {
            ShowContextMenu(e.Location);
        }
    }

    private void ShowContextMenu(Point location)
    {
        if (_resultList.SelectedItems.Count == 0) return;
        
        // Only the first selected row is used, here and in OpenSelectedItem.
        var item = _resultList.SelectedItems[0].Tag as SearchResultItem;
        if (item == null) return;

        // Das Menü des letzten Rechtsklicks wird freigegeben, bevor ein neues entsteht
        _contextMenu?.Dispose();
        var menu = _contextMenu = new ContextMenuStrip();
        
        // The handlers capture item, so each menu entry acts on the row that was selected when the
        // menu opened.
        menu.Items.Add("📂 Im Explorer öffnen", null, (s, e) => OpenInExplorer(item));
        menu.Items.Add("📄 Datei öffnen", null, (s, e) => OpenFile(item));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("📋 Pfad kopieren", null, (s, e) => CopyPath(item));
        // Copies only the file name, without share or folder.
        menu.Items.Add("📋 Dateiname kopieren", null, (s, e) => Clipboard.SetText(item.FileName));
        
        menu.Show(_resultList, location);
    }

    private void OpenSelectedItem()
    {
        if (_resultList.SelectedItems.Count == 0) return;
        
        var item = _resultList.SelectedItems[0].Tag as SearchResultItem;
        if (item == null) return;

        // Folders open in Explorer; files open with their associated application.
        if (item.IsFolder)
        {
            OpenInExplorer(item);
        }
        else
        {
            OpenFile(item);
        }
    }

    private MountedDrive? FindDriveForShare(string shareName)
    {
        // Returns the first drive whose share name matches, ignoring case, or null when no drive
        // matches.
        return _drives.FirstOrDefault(d => 
            d.ShareName.Equals(shareName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds drive letter plus relative path. Example: share "docs" on drive P with Path
    /// "/Projekte/a.txt" becomes "P:\Projekte\a.txt". TrimStart removes the leading separator so
    /// the result has no doubled backslash.
    /// </summary>
    private string? GetLocalPath(SearchResultItem item)
    {
        var drive = FindDriveForShare(item.ShareName);
        if (drive == null) return null;

        // Item-Pfad ist immer relativ zum Root der Share
        var relativePath = item.Path.Replace('/', '\\').TrimStart('\\');
        return $"{drive.DriveLetter}:\\{relativePath}";
    }

    /// <summary>
    /// Works like GetLocalPath but uses FolderPath. An empty or separator-only folder path yields
    /// the drive root, for example "P:\".
    /// </summary>
    private string? GetLocalFolderPath(SearchResultItem item)
    {
        var drive = FindDriveForShare(item.ShareName);
        if (drive == null) return null;

        // FolderPath ist immer relativ zum Root der Share
        var relativeFolderPath = item.FolderPath.Replace('/', '\\').TrimStart('\\');
        
        // Leerer Pfad = Root der Share (Datei liegt direkt im Share-Root)
        if (string.IsNullOrEmpty(relativeFolderPath))
            return $"{drive.DriveLetter}:\\";
            
        return $"{drive.DriveLetter}:\\{relativeFolderPath}";
    }

    /// <summary>
    /// Reports the available drive and share pairs when the item's share is not mounted. Otherwise
    /// it opens a folder directly, or opens a file's folder with the file selected, and falls back
    /// to the parent folder when the file is missing.
    /// </summary>
    private void OpenInExplorer(SearchResultItem item)
    {
        DebugLogger.LogFileOp("OpenInExplorer", $"{item.ShareName}/{item.Path}", item.IsFolder ? "Folder" : "File");
        
        var drive = FindDriveForShare(item.ShareName);
        if (drive == null)
        {
            DebugLogger.Log($"Share nicht gefunden: {item.ShareName}");
            MessageBox.Show($"Freigabe '{item.ShareName}' ist nicht verbunden.\n\n" +
                $"Verfügbare Freigaben:\n{string.Join("\n", _drives.Select(d => $"  {d.DriveLetter}: = {d.ShareName}"))}",
                "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            if (item.IsFolder)
            {
                // Ordner: direkt in Explorer öffnen
                var localPath = GetLocalPath(item);
                DebugLogger.LogFileOp("OpenFolder", localPath ?? "null");
                if (localPath != null && Directory.Exists(localPath))
                {
                    // The path is quoted so folders with spaces reach Explorer as a single
                    // argument.
                    Process.Start("explorer.exe", $"\"{localPath}\"");
                }
                else
                {
                    DebugLogger.Log($"Ordner existiert nicht: {localPath}");
                    MessageBox.Show($"Ordner nicht gefunden:\n{localPath}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Datei: Ordner öffnen und Datei selektieren
                var localPath = GetLocalPath(item);
                DebugLogger.LogFileOp("SelectFile", localPath ?? "null");
                if (localPath != null && File.Exists(localPath))
                {
                    // The /select switch opens the parent folder with the file highlighted.
                    Process.Start("explorer.exe", $"/select,\"{localPath}\"");
                }
                else
                {
                    // Fallback: Ordner öffnen
                    var folderPath = GetLocalFolderPath(item);
                    DebugLogger.Log($"Datei existiert nicht, öffne Ordner: {folderPath}");
                    if (folderPath != null && Directory.Exists(folderPath))
                    {
                        Process.Start("explorer.exe", $"\"{folderPath}\"");
                    }
                    else
                    {
                        // Reached only when neither the file nor its folder exists locally.
                        MessageBox.Show($"Datei nicht gefunden:\n{localPath}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "OpenInExplorer");
            MessageBox.Show($"Fehler beim Öffnen: {ex.Message}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenFile(SearchResultItem item)
    {
        DebugLogger.LogFileOp("OpenFile", $"{item.ShareName}/{item.Path}");
        
        var drive = FindDriveForShare(item.ShareName);
        if (drive == null)
        {
            DebugLogger.Log($"Share nicht gefunden: {item.ShareName}");
            MessageBox.Show($"Freigabe '{item.ShareName}' ist nicht verbunden.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var localPath = GetLocalPath(item);
        DebugLogger.LogFileOp("LocalPath", localPath ?? "null");
        if (localPath == null)
        {
            MessageBox.Show($"Pfad konnte nicht ermittelt werden.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            if (File.Exists(localPath))
            {
                DebugLogger.Log($"Starte Datei: {localPath}");
                // UseShellExecute lets Windows open the file with the application registered for
                // its type.
                Process.Start(new ProcessStartInfo
                {
                    FileName = localPath,
                    UseShellExecute = true
                });
            }
            else
            {
                DebugLogger.Log($"Datei existiert nicht: {localPath}");
                MessageBox.Show($"Datei nicht gefunden:\n{localPath}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "OpenFile");
            MessageBox.Show($"Fehler beim Öffnen: {ex.Message}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Copies the local drive path when the share is mounted; otherwise it copies share and
    /// relative path joined with a forward slash.
    /// </summary>
    private void CopyPath(SearchResultItem item)
    {
        var localPath = GetLocalPath(item);
        if (localPath != null)
        {
            Clipboard.SetText(localPath);
        }
        else
        {
            Clipboard.SetText($"{item.ShareName}/{item.Path}");
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. Examples: 1536 gives
    /// "1.5 KB" and 1048576 gives "1 MB". Up to two decimals are shown, and the decimal separator
    /// follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }

    private static Bitmap GetFolderIcon()
    {
        // Draws a simple two-rectangle folder shape at runtime, so no image resources are needed.
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.FillRectangle(Brushes.Gold, 1, 4, 14, 10);
        g.FillRectangle(Brushes.Goldenrod, 1, 2, 6, 3);
        return bmp;
    }

    private static Bitmap GetFileIcon()
    {
        // Draws a page outline with a folded corner as the file icon.
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.FillRectangle(Brushes.White, 2, 1, 10, 14);
        g.DrawRectangle(Pens.Gray, 2, 1, 10, 14);
        g.FillPolygon(Brushes.LightGray, new Point[] { new(9, 1), new(12, 4), new(9, 4) });
        return bmp;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling stops a running search from writing to the list while the form closes.
        _searchCts?.Cancel();
        _debounceTimer?.Dispose();
        _contextMenu?.Dispose();
        base.OnFormClosing(e);
    }
}

#region Data Models

/// <summary>
/// Shape of the server's JSON search response; only Results is read here.
/// </summary>
public class SearchResponse
{
    public int TotalCount { get; set; }
    public string? Query { get; set; }
    public List<SearchResultItem> Results { get; set; } = new();
}

/// <summary>
/// Path is relative to the share root and includes the file name, FolderPath is the containing
/// folder relative to the same root, and ShareName is matched against the mounted drives.
/// </summary>
public class SearchResultItem
{
    public string ShareName { get; set; } = "";
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public long FileSize { get; set; }
    public DateTime ModifiedDate { get; set; }
    public bool IsFolder { get; set; }
}

/// <summary>
/// Sortiert SearchResultItem nach ausgewählter Spalte
/// </summary>
public class SearchResultComparer : System.Collections.IComparer
{
    private readonly int _column;
    private readonly bool _ascending;
    
    public SearchResultComparer(int column, bool ascending)
    {
        _column = column;
        _ascending = ascending;
    }
    
    /// <summary>
    /// Pairs that are not ListViewItems, or rows without a SearchResultItem in Tag, compare as
    /// equal. For descending order the ascending result is simply negated.
    /// </summary>
    public int Compare(object? x, object? y)
    {
        if (x is not ListViewItem lx || y is not ListViewItem ly)
            return 0;
            
        var rx = lx.Tag as SearchResultItem;
        var ry = ly.Tag as SearchResultItem;
        
        if (rx == null || ry == null)
            return 0;
        
        int result = _column switch
        {
            0 => string.Compare(rx.FileName, ry.FileName, StringComparison.OrdinalIgnoreCase), // Name
            1 => string.Compare(rx.FolderPath, ry.FolderPath, StringComparison.OrdinalIgnoreCase), // Pfad
            2 => CompareSize(rx, ry), // Größe
            3 => rx.ModifiedDate.CompareTo(ry.ModifiedDate), // Geändert
            4 => string.Compare(rx.ShareName, ry.ShareName, StringComparison.OrdinalIgnoreCase), // Freigabe
            _ => 0
        };
        
        return _ascending ? result : -result;
    }
    
    /// <summary>
    /// Folders sort before files in ascending order; after the negation in Compare, a descending
    /// sort puts them after files. Two folders, or two files, are ordered by FileSize.
    /// </summary>
    private static int CompareSize(SearchResultItem x, SearchResultItem y)
    {
        // Ordner immer oben wenn numerisch sortieren
        if (x.IsFolder && !y.IsFolder) return -1;
        if (!x.IsFolder && y.IsFolder) return 1;
        return x.FileSize.CompareTo(y.FileSize);
    }
}

#endregion
