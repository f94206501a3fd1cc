/*
 * Downloads a JSON server manifest, validates it, and merges its server addresses into one Steam
 * account's server-browser favorites file, behind a small Windows Forms dialog. Main downloads the
 * manifest, finds the Steam folder and its numeric account folders, then shows one button per
 * cluster plus an all-clusters button. Each click calls AddFavorites, which validates the manifest
 * again, resolves the chosen cluster's addresses, decodes the file as strict UTF-8 and inserts new
 * entries into its single favorites block through UpdateFavorites. It then swaps the file in
 * through a temporary file, keeping a backup. The form holds the manifest and passes it,
 * unchanged, to every core call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Plain property bags filled by JavaScriptSerializer; deserializing alone accepts nulls and
/// missing fields, so ValidateManifest decides what is usable.
/// </summary>
public sealed class SynetraManifest { public int appId { get; set; } public SynetraCluster[] clusters { get; set; } }
public sealed class SynetraCluster { public string name { get; set; } public SynetraServer[] servers { get; set; } }
public sealed class SynetraServer { public string map { get; set; } public string address { get; set; } }

public static class FavoritesCore {
    /// <summary>
    /// Sentinel choice, compared ignoring case in AddressesFor, so a cluster with this exact name
    /// would select every cluster instead of itself.
    /// </summary>
    public const string AllClusters = "All clusters";
    private const string ManifestUrl = "https://favorites-list.example/api/steam-favorites";
    private static readonly Regex AddressPattern = new Regex(@"^(?<ip>(?:\d{1,3}\.){3}\d{1,3}):(?<port>\d{1,5})$", RegexOptions.Compiled);
    /// <summary>
    /// Multiline makes ^ match at each line start; the match spans the "favorites" key line and
    /// ends on the opening brace on the next line.
    /// </summary>
    private static readonly Regex FavoritesPattern = new Regex(@"^[ \t]*""favorites""[ \t]*\r?\n[ \t]*\{", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Matches numbered entry headers such as "4" followed by a brace line; UpdateFavorites uses
    /// them only to find the highest number in use.
    /// </summary>
    private static readonly Regex EntryPattern = new Regex(@"^[ \t]*""(\d+)""[ \t]*\r?\n[ \t]*\{", RegexOptions.Compiled | RegexOptions.Multiline);
    /// <summary>
    /// Captures each quoted address value, so addresses already in the block are skipped rather
    /// than added twice.
    /// </summary>
    private static readonly Regex ExistingAddressPattern = new Regex(@"^[ \t]*""address""[ \t]+""([^""\r\n]+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// WebClient exposes no timeout setting, so each request it creates gets a 20 second timeout
    /// here.
    /// </summary>
    private sealed class TimedWebClient : WebClient {
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 20000;
            return request;
        }
    }

    public static SynetraManifest DownloadManifest() {
        // Sets TLS 1.2 for the whole process before the HTTPS download starts.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string json;
        using (TimedWebClient client = new TimedWebClient()) {
            // throwOnInvalidBytes is true, so a body that is not valid UTF-8 throws instead of
            // being decoded with replacement characters.
            client.Encoding = new UTF8Encoding(false, true);
            // The environment variable, when set, replaces the built-in manifest address.
            json = client.DownloadString(Environment.GetEnvironmentVariable("SYNETRA_MANIFEST_URL") ?? ManifestUrl);
        }
        SynetraManifest manifest = new JavaScriptSerializer().Deserialize<SynetraManifest>(json);
        // Validating straight after parsing means callers never receive an unchecked manifest.
        ValidateManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// Throws InvalidDataException at the first problem: the app id must equal the fixed value, and
    /// there must be at least one cluster. Names must be non-blank and unique ignoring case. Server
    /// arrays must be non-null, though they may be empty, and every address must be IPv4 with a
    /// port from 1 to 65535.
    /// </summary>
    public static void ValidateManifest(SynetraManifest manifest) {
        if (manifest == null || manifest.appId != 346110 || manifest.clusters == null || manifest.clusters.Length == 0)
            throw new InvalidDataException("The SYNETRA server list has an unexpected format.");
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SynetraCluster cluster in manifest.clusters) {
            // names.Add returns false on a repeat, so clusters named "Island" and "island" are
            // rejected together.
            if (cluster == null || string.IsNullOrWhiteSpace(cluster.name) || !names.Add(cluster.name) || cluster.servers == null)
                throw new InvalidDataException("The SYNETRA server list contains an invalid cluster.");
            foreach (SynetraServer server in cluster.servers) {
                // A null server or null address becomes an empty string, which fails the pattern
                // and throws InvalidDataException rather than NullReferenceException.
                Match match = AddressPattern.Match(server != null ? server.address ?? "" : "");
                IPAddress parsed;
                int port;
                if (!match.Success || !IPAddress.TryParse(match.Groups["ip"].Value, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork || !int.TryParse(match.Groups["port"].Value, out port) || port < 1 || port > 65535)
                    throw new InvalidDataException("Invalid query address in " + cluster.name + ".");
            }
        }
    }

    /// <summary>
    /// Tries the current user's SteamPath registry value first and uses it only if that folder
    /// exists, then falls back to a Steam folder under Program Files (x86).
    /// </summary>
    public static string FindSteamRoot() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
            string path = key == null ? null : key.GetValue("SteamPath") as string;
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) return Path.GetFullPath(path);
        }
        string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string fallback = Path.Combine(x86, "Steam");
        if (Directory.Exists(fallback)) return fallback;
        throw new DirectoryNotFoundException("Steam was not found. Install and sign in to Steam first.");
    }

    /// <summary>
    /// Keeps only all-digit folder names and sorts them ordinally as strings, so "100" comes before
    /// "20". Throws when the userdata folder or every numeric folder is missing.
    /// </summary>
    public static string[] GetAccounts(string steamRoot) {
        string userData = Path.Combine(steamRoot, "userdata");
        if (!Directory.Exists(userData)) throw new DirectoryNotFoundException("Steam account data was not found. Sign in to Steam once, then close it.");
        List<string> accounts = new List<string>();
        foreach (string directory in Directory.GetDirectories(userData)) {
            string name = Path.GetFileName(directory);
            if (Regex.IsMatch(name, @"^\d+$")) accounts.Add(name);
        }
        accounts.Sort(StringComparer.Ordinal);
        if (accounts.Count == 0) throw new DirectoryNotFoundException("No Steam account folder was found.");
        return accounts.ToArray();
    }

    /// <summary>
    /// Returns how many entries were added, or with dryRun how many would be, without writing. Each
    /// step that can fail throws before the file is touched.
    /// </summary>
    public static int AddFavorites(SynetraManifest manifest, string choice, string steamRoot, string accountId, bool dryRun, bool skipProcessCheck) {
        ValidateManifest(manifest);
        // Requiring digits only also keeps the account id from holding path separators or "..", so
        // the combined path stays under userdata.
        if (string.IsNullOrEmpty(accountId) || !Regex.IsMatch(accountId, @"^\d+$")) throw new InvalidOperationException("Choose a Steam account.");
        List<string> addresses = AddressesFor(manifest, choice);
        string dir = Path.Combine(steamRoot, "userdata", accountId, "7", "remote");
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Steam server browser data was not found. Open Steam Game Servers once, then close Steam.");
        // Dry runs and callers passing skipProcessCheck bypass this; otherwise a running process
        // named steam or ShooterGame stops the write.
        if (!dryRun && !skipProcessCheck && (Process.GetProcessesByName("steam").Length > 0 || Process.GetProcessesByName("ShooterGame").Length > 0))
            throw new InvalidOperationException("Fully exit Steam and ARK before adding Favorites, then try again.");
        string path = Path.Combine(dir, "serverbrowser_hist.vdf");
        bool exists = File.Exists(path);
        byte[] original = exists ? File.ReadAllBytes(path) : new byte[0];
        // Detects the three-byte UTF-8 byte order mark so it can be skipped when decoding and
        // written back when saving.
        bool hasBom = original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF;
        UTF8Encoding strict = new UTF8Encoding(false, true);
        // Strict decoding throws on invalid UTF-8. A missing file is replaced by a minimal CRLF
        // skeleton with an empty favorites block, which UpdateFavorites then fills.
        string content = exists ? strict.GetString(original, hasBom ? 3 : 0, original.Length - (hasBom ? 3 : 0)) : "\"Filters\"\r\n{\r\n\t\"favorites\"\r\n\t{\r\n\t}\r\n}\r\n";
        int added;
        string updated = UpdateFavorites(content, addresses, out added);
        // Dry runs and merges that add nothing return before any file is written or backed up.
        if (dryRun || added == 0) return added;
        // Rereads the file and compares it byte for byte with the first read; any difference means
        // it was edited meanwhile, so nothing is written.
        if (exists && !SameBytes(original, File.ReadAllBytes(path))) throw new IOException("Steam Favorites changed while the helper was open. Try again.");
        // The temporary file sits beside the target with a random suffix.
        string temp = path + ".synetra-" + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // new UTF8Encoding(hasBom) writes a byte order mark only when the original file had
            // one.
            File.WriteAllText(temp, updated, new UTF8Encoding(hasBom));
            if (exists) {
                string backup = path + ".synetra-backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // File.Replace puts the temporary file in place of the original and keeps the old
                // content under a backup name made of a UTC timestamp plus eight hex characters.
                File.Replace(temp, path, backup);
            } else File.Move(temp, path);
        } finally {
            // After a successful Replace or Move the temporary file is gone, so this only removes
            // it when writing or swapping failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return added;
    }

    /// <summary>
    /// The form uses this for button captions; it throws exactly as AddressesFor does.
    /// </summary>
    public static int CountAddresses(SynetraManifest manifest, string choice) { return AddressesFor(manifest, choice).Count; }

    private static List<string> AddressesFor(SynetraManifest manifest, string choice) {
        List<string> addresses = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool all = string.Equals(choice, AllClusters, StringComparison.OrdinalIgnoreCase);
        bool found = false;
        foreach (SynetraCluster cluster in manifest.clusters) {
            if (!all && !string.Equals(cluster.name, choice, StringComparison.OrdinalIgnoreCase)) continue;
            found = true;
            foreach (SynetraServer server in cluster.servers)
                if (seen.Add(server.address)) addresses.Add(server.address);
        }
        if (!found) throw new InvalidOperationException("Choose a listed SYNETRA cluster.");
        return addresses;
    }

    /// <summary>
    /// Byte-by-byte equality; arrays of different lengths are unequal at once.
    /// </summary>
    private static bool SameBytes(byte[] first, byte[] second) {
        if (first.Length != second.Length) return false;
        for (int index = 0; index < first.Length; index++) if (first[index] != second[index]) return false;
        return true;
    }

    /// <summary>
    /// Starts on the header's opening brace, the last character of the match, so depth becomes 1
    /// immediately, and returns the index of its matching close brace. Braces inside quoted strings
    /// are ignored and a backslash escapes the next quoted character: in { "a" "}" } the quoted
    /// brace is skipped and the final brace brings depth to 0.
    /// </summary>
    private static int FavoritesClose(string content, Match header) {
        int depth = 0;
        bool quoted = false;
        bool escaped = false;
        for (int i = header.Index + header.Length - 1; i < content.Length; i++) {
            char value = content[i];
            if (quoted) {
                if (escaped) escaped = false;
                else if (value == '\\') escaped = true;
                else if (value == '"') quoted = false;
                continue;
            }
            if (value == '"') quoted = true;
            else if (value == '{') depth++;
            else if (value == '}' && --depth == 0) return i;
        }
        // Reached when the content ends before depth returns to zero.
        throw new InvalidDataException("Steam Favorites braces were not balanced. No file was changed.");
    }

    /// <summary>
    /// Requires exactly one favorites header. New entries are inserted at the start of the line
    /// holding the block's closing brace, so they land inside the block and that line keeps its
    /// indentation.
    /// </summary>
    public static string UpdateFavorites(string content, IList<string> addresses, out int added) {
        MatchCollection headers = FavoritesPattern.Matches(content);
        if (headers.Count != 1) throw new InvalidDataException("Steam Favorites layout was not recognized. No file was changed.");
        Match header = headers[0];
        int close = FavoritesClose(content, header);
        // Any CRLF anywhere in the content makes every added line use CRLF.
        string newline = content.Contains("\r\n") ? "\r\n" : "\n";
        // Searches backward from the closing brace for the newline that starts its line.
        int lineStart = content.LastIndexOf(newline, close, StringComparison.Ordinal);
        if (lineStart < 0) throw new InvalidDataException("Steam Favorites closing line was not found.");
        lineStart += newline.Length;
        // The closing brace must be alone on its line apart from whitespace; with "\t}" lineStart
        // points at the tab, and entries go before it.
        if (content.Substring(lineStart, close - lineStart).Trim().Length != 0) throw new InvalidDataException("Steam Favorites closing line was not recognized.");
        string block = content.Substring(header.Index, close - header.Index + 1);
        HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only addresses inside the favorites block count as present.
        foreach (Match match in ExistingAddressPattern.Matches(block)) existing.Add(match.Groups[1].Value);
        int next = 0;
        // next becomes the highest entry number, so entries "0" and "3" lead to new entries "4"
        // and "5"; an empty block starts at "1".
        foreach (Match match in EntryPattern.Matches(block)) {
            int parsed;
            if (!int.TryParse(match.Groups[1].Value, out parsed)) throw new InvalidDataException("Steam Favorites entry number was not recognized.");
            next = Math.Max(next, parsed);
        }
        // Current Unix time in seconds, shared by every entry added in this call.
        long played = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        StringBuilder entries = new StringBuilder();
        added = 0;
        foreach (string address in addresses) {
            // existing.Add skips both addresses already in the file and repeats within the input
            // list.
            if (!existing.Add(address)) continue;
            next++;
            added++;
            entries.Append("\t\t\"").Append(next).Append("\"").Append(newline);
            entries.Append("\t\t{").Append(newline);
            // The address doubles as the entry name.
            entries.Append("\t\t\t\"name\"\t\t\"").Append(address).Append("\"").Append(newline);
            entries.Append("\t\t\t\"address\"\t\t\"").Append(address).Append("\"").Append(newline);
            entries.Append("\t\t\t\"LastPlayed\"\t\t\"").Append(played).Append("\"").Append(newline);
            entries.Append("\t\t\t\"appid\"\t\t\"346110\"").Append(newline);
            entries.Append("\t\t\t\"accountid\"\t\t\"0\"").Append(newline);
            entries.Append("\t\t}").Append(newline);
        }
        // Returning the original string unchanged lets callers see added == 0 and skip writing.
        if (added == 0) return content;
        return content.Substring(0, lineStart) + entries + content.Substring(lineStart);
    }
}

/// <summary>
/// Dialog built once from the manifest; the selected account and the clicked button's cluster
/// choice drive each AddFavorites call.
/// </summary>
public sealed class SynetraFavoritesApp : Form {
    private readonly SynetraManifest manifest;
    private readonly string steamRoot;
    private readonly ComboBox accountBox;

    private SynetraFavoritesApp(SynetraManifest data, string root, string[] accounts) {
        manifest = data;
        steamRoot = root;
        Text = "SYNETRA Steam Favorites";
        // Height grows 45 pixels per button, one per cluster plus the all-clusters button: three
        // clusters give 186 + 4 * 45 = 366.
        ClientSize = new Size(472, 186 + (data.clusters.Length + 1) * 45);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        Label title = new Label();
        title.Text = "Add SYNETRA servers to Steam Favorites";
        title.Font = new Font(Font, FontStyle.Bold);
        title.SetBounds(18, 15, 435, 26);
        Controls.Add(title);

        Label steps = new Label();
        steps.Text = "1. Exit Steam and ARK.   2. Choose an account.   3. Click a button.";
        steps.SetBounds(18, 43, 440, 22);
        Controls.Add(steps);

        Label accountLabel = new Label();
        accountLabel.Text = "Steam account folder:";
        accountLabel.SetBounds(18, 77, 145, 24);
        Controls.Add(accountLabel);

        accountBox = new ComboBox();
        accountBox.DropDownStyle = ComboBoxStyle.DropDownList;
        accountBox.SetBounds(165, 73, 285, 26);
        accountBox.Items.AddRange(accounts);
        // Preselects only a single account; with several, the user must pick one, which AddClicked
        // checks.
        if (accounts.Length == 1) accountBox.SelectedIndex = 0;
        Controls.Add(accountBox);

        int top = 113;
        foreach (SynetraCluster cluster in data.clusters) {
            // The count is the number of distinct addresses for that cluster, matching what a
            // click could add.
            AddButton("Add " + cluster.name + " (" + FavoritesCore.CountAddresses(data, cluster.name) + " maps)", cluster.name, top, false);
            top += 45;
        }
        AddButton("Add ALL clusters (" + FavoritesCore.CountAddresses(data, FavoritesCore.AllClusters) + " maps)", FavoritesCore.AllClusters, top, true);

        Label note = new Label();
        note.Text = "Existing Favorites stay in place. A backup is saved before changes.";
        // Placed relative to the final client height so the note sits below the last button.
        note.SetBounds(18, ClientSize.Height - 43, 438, 30);
        Controls.Add(note);
    }

    private void AddButton(string caption, string choice, int top, bool all) {
        Button button = new Button();
        button.Text = caption;
        // Tag carries the cluster choice that AddClicked reads back.
        button.Tag = choice;
        button.SetBounds(18, top, 432, 36);
        if (all) {
            button.BackColor = Color.FromArgb(49, 112, 164);
            button.ForeColor = Color.White;
        }
        button.Click += AddClicked;
        Controls.Add(button);
    }

    private void AddClicked(object sender, EventArgs args) {
        if (accountBox.SelectedItem == null) {
            MessageBox.Show(this, "Choose your Steam account folder first.", "SYNETRA Favorites", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string choice = (string)((Button)sender).Tag;
        try {
            // Real run with the process check on; every exception, including validation and IO
            // failures, is shown as its message in an error box.
            int added = FavoritesCore.AddFavorites(manifest, choice, steamRoot, (string)accountBox.SelectedItem, false, false);
            string message = added == 0 ? "These SYNETRA servers are already in Steam Favorites." : added + " server(s) added to Steam Favorites.";
            MessageBox.Show(this, message + "\n\nReopen Steam, then check View > Game Servers > Favorites. Restart ARK if its Favorites list does not refresh.", "SYNETRA Favorites", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, "SYNETRA Favorites", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Main downloads the manifest, finds Steam, then lists accounts, in that order because
    /// GetAccounts needs the Steam root; any failure shows one error box and the form never opens.
    /// </summary>
    [STAThread]
    public static void Main() {
        // Visual styles and text rendering are set before any form or control is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            SynetraManifest manifest = FavoritesCore.DownloadManifest();
            string steamRoot = FavoritesCore.FindSteamRoot();
            string[] accounts = FavoritesCore.GetAccounts(steamRoot);
            Application.Run(new SynetraFavoritesApp(manifest, steamRoot, accounts));
        } catch (Exception exception) {
            MessageBox.Show("SYNETRA Favorites could not start: " + exception.Message + "\n\nCheck your internet connection and Steam installation, then try again.", "SYNETRA Favorites", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
