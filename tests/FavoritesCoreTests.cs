/*
 * Tests for the code that merges server addresses from a cluster manifest into a Steam favorites
 * file, run against a throwaway Steam folder under the temp directory. A sample manifest and a
 * sample favorites file drive the tests of adding, dry runs, backups, manifest checks and layout
 * parsing. The tests also cover listing accounts and downloading the manifest. Each test builds
 * its own folders through the Account helper, and Dispose removes the whole tree afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public sealed class FavoritesCoreTests : IDisposable {
    private const string Islands = "{appId:346110,clusters:[{name:'Island',servers:[{address:'10.0.0.1:27015'},{address:'10.0.0.2:27016'},{address:'10.0.0.4:27018'}]},{name:'Ragnarok',servers:[{address:'10.0.0.2:27016'},{address:'10.0.0.3:27017'}]}]}";
    /// <summary>
    /// Holds entries keyed 0, 3 and 7. The key 3 entry uses an upper-case ADDRESS key for an
    /// address that Island also lists, so matching must ignore the key's case.
    /// </summary>
    private const string OldFile = "\"Filters\"\r\n{\r\n\t\"favorites\"\r\n\t{\r\n\t\t\"0\"\r\n\t\t{\r\n\t\t\t\"address\"\t\t\"1.1.1.1:1\"\r\n\t\t}\r\n\t\t\"3\"\r\n\t\t{\r\n\t\t\t\"ADDRESS\"\t\t\"10.0.0.2:27016\"\r\n\t\t}\r\n\t\t\"7\"\r\n\t\t{\r\n\t\t\t\"address\"\t\t\"2.2.2.2:2\"\r\n\t\t}\r\n\t}\r\n}\r\n";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own unique root and
    /// Dispose deletes only that tree.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "synetra-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    private static SynetraManifest Parse(string json) { return new JavaScriptSerializer().Deserialize<SynetraManifest>(json); }

    // Makes userdata/ACCOUNT/7/remote under the temp Steam folder, with a Favorites file when content is given.
    private string Account(string account, string content) {
        string dir = Path.Combine(root, "userdata", account, "7", "remote");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "serverbrowser_hist.vdf");
        // When content is null no file is written, so tests can check that a missing file gets
        // created.
        if (content != null) File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Always uses the Islands manifest and the temp root, with account 42 unless a test passes
    /// another.
    /// </summary>
    private int Add(string choice, bool dryRun, string account = "42") { return FavoritesCore.AddFavorites(Parse(Islands), choice, root, account, dryRun, true); }

    [Fact]
    public void AddingOneClusterKeepsOldEntriesSkipsPresentAddressAndBacksUp() {
        string path = Account("42", OldFile);
        Assert.Equal(2, Add("island", false));
        string text = File.ReadAllText(path);
        // The last 7 characters of OldFile close the favorites and Filters blocks. Everything
        // before them must come through byte for byte, because new entries go in just ahead of
        // that closing text.
        Assert.Equal(OldFile.Substring(0, OldFile.Length - 7), text.Substring(0, OldFile.Length - 7));
        // New keys continue after the highest existing key, 7, giving 8 and 9. The name repeats
        // the address.
        Assert.Contains("\t\t\"8\"\r\n\t\t{\r\n\t\t\t\"name\"\t\t\"10.0.0.1:27015\"\r\n\t\t\t\"address\"\t\t\"10.0.0.1:27015\"", text);
        Assert.Contains("\t\t\"9\"\r\n\t\t{\r\n\t\t\t\"name\"\t\t\"10.0.0.4:27018\"", text);
        // Splitting on the address and skipping the first piece leaves one piece per occurrence,
        // so Single proves the address was not written a second time.
        Assert.Single(text.Split(new[] { "10.0.0.2:27016" }, StringSplitOptions.None).Skip(1));
        Assert.EndsWith("\t\t}\r\n\t}\r\n}\r\n", text);
        // The backup must hold the file exactly as it was before the write.
        string backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "serverbrowser_hist.vdf.synetra-backup-*"));
        Assert.Equal(OldFile, File.ReadAllText(backup));
    }

    [Fact]
    public void MissingFileIsCreatedFromEmptySkeleton() {
        string path = Account("42", null);
        Assert.Equal(3, Add("Island", false));
        string text = File.ReadAllText(path);
        // With no file, keys start at 1 inside a freshly built Filters and favorites skeleton.
        Assert.StartsWith("\"Filters\"\r\n{\r\n\t\"favorites\"\r\n\t{\r\n\t\t\"1\"\r\n", text);
        Assert.Contains("\t\t\"3\"\r\n", text);
        Assert.EndsWith("\t\t}\r\n\t}\r\n}\r\n", text);
        // Only the new file exists, so no backup is made when there was nothing to back up.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void AllClustersAddsSharedAddressOnce() {
        string path = Account("42", null);
        Assert.Equal(4, Add(FavoritesCore.AllClusters, false));
        // CountAddresses must give the same deduplicated total that the add produced.
        Assert.Equal(4, FavoritesCore.CountAddresses(Parse(Islands), FavoritesCore.AllClusters));
        string text = File.ReadAllText(path);
        Assert.Single(text.Split(new[] { "\"address\"\t\t\"10.0.0.2:27016\"" }, StringSplitOptions.None).Skip(1));
        Assert.Contains("\"4\"", text);
    }

    [Fact]
    public void DryRunCountsWithoutWriting() {
        string path = Account("42", OldFile);
        byte[] before = File.ReadAllBytes(path);
        // Four distinct addresses minus the one already in OldFile gives 3. The file bytes stay
        // unchanged and no backup appears.
        Assert.Equal(3, Add(FavoritesCore.AllClusters, true));
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    /// <summary>
    /// Each manifest breaks at least one rule: wrong appId, no clusters, names that differ only in
    /// case, missing servers, a host name, an octet above 255, or port 0.
    /// </summary>
    [Theory]
    [InlineData("{appId:1,clusters:[{name:'A',servers:[]}]}")]
    [InlineData("{appId:346110,clusters:[]}")]
    [InlineData("{appId:346110,clusters:[{name:'A',servers:[]},{name:'a',servers:[]}]}")]
    [InlineData("{appId:346110,clusters:[{name:'A'}]}")]
    [InlineData("{appId:346110,clusters:[{name:'A',servers:[{address:'example.com:27015'}]}]}")]
    [InlineData("{appId:346110,clusters:[{name:'A',servers:[{address:'10.0.0.999:27015'}]}]}")]
    [InlineData("{appId:346110,clusters:[{name:'A',servers:[{address:'10.0.0.1:0'}]}]}")]
    public void ValidateManifestRefusesBadLists(string json) {
        Assert.Throws<InvalidDataException>(() => FavoritesCore.ValidateManifest(Parse(json)));
    }

    [Fact]
    public void AddFavoritesRefusesUnknownClusterBadAccountAndMissingRemoteFolder() {
        Account("42", null);
        Directory.CreateDirectory(Path.Combine(root, "userdata", "43"));
        // An unknown cluster name and an empty or non-digit account raise
        // InvalidOperationException. An account folder that lacks 7/remote raises
        // DirectoryNotFoundException.
        Assert.Throws<InvalidOperationException>(() => Add("Valguero", false));
        Assert.Throws<InvalidOperationException>(() => Add("Island", false, ""));
        Assert.Throws<InvalidOperationException>(() => Add("Island", false, "4x"));
        Assert.Throws<DirectoryNotFoundException>(() => Add("Island", false, "43"));
    }

    /// <summary>
    /// The layouts are: no favorites block, two favorites blocks differing only in case, unbalanced
    /// braces, and an entry key without a brace block.
    /// </summary>
    [Theory]
    [InlineData("\"Filters\"\n{\n}\n")]
    [InlineData("\"Filters\"\n{\n\t\"favorites\"\n\t{\n\t}\n\t\"Favorites\"\n\t{\n\t}\n}\n")]
    [InlineData("\"Filters\"\n{\n\t\"favorites\"\n\t{\n\t\t\"1\"\n\t\t{\n\t}\n")]
    [InlineData("\"Filters\"\n{\n\t\"favorites\"\n\t{\n\t\t\"x\" }\n}\n")]
    public void UpdateFavoritesRefusesUnrecognizedLayouts(string content) {
        int added;
        Assert.Throws<InvalidDataException>(() => FavoritesCore.UpdateFavorites(content, new[] { "10.0.0.1:1" }, out added));
    }

    [Fact]
    public void UpdateFavoritesSkipsQuotedBraceAndKeepsCrlf() {
        // The closing brace inside the quoted name must not be counted as the end of the entry.
        string content = "\"Filters\"\r\n{\r\n\t\"favorites\"\r\n\t{\r\n\t\t\"0\"\r\n\t\t{\r\n\t\t\t\"name\"\t\t\"odd } name\"\r\n\t\t}\r\n\t}\r\n}\r\n";
        int added;
        string updated = FavoritesCore.UpdateFavorites(content, new[] { "10.0.0.1:1" }, out added);
        Assert.Equal(1, added);
        Assert.EndsWith("\t\t\t\"accountid\"\t\t\"0\"\r\n\t\t}\r\n\t}\r\n}\r\n", updated);
        // After removing every CRLF, no bare LF may remain, so appended lines follow the file's
        // CRLF style.
        Assert.DoesNotContain("\n", updated.Replace("\r\n", ""));
    }

    [Fact]
    public void FileWithBomKeepsIt() {
        string path = Account("42", null);
        File.WriteAllText(path, OldFile, new UTF8Encoding(true));
        Assert.Equal(2, Add("Island", false));
        byte[] bytes = File.ReadAllBytes(path);
        // The UTF-8 byte order mark must still come before the first quote after the rewrite.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'"' }, bytes.Take(4).ToArray());
    }

    [Fact]
    public void GetAccountsListsDigitFoldersInOrder() {
        Directory.CreateDirectory(Path.Combine(root, "userdata", "config"));
        // With only a non-numeric folder under userdata, there is no account to list.
        Assert.Throws<DirectoryNotFoundException>(() => FavoritesCore.GetAccounts(root));
        Account("900", null);
        Account("1000", null);
        Directory.CreateDirectory(Path.Combine(root, "userdata", "12a"));
        // 12a is left out because it is not all digits. 1000 is expected before 900.
        Assert.Equal(new[] { "1000", "900" }, FavoritesCore.GetAccounts(root));
    }

    [Fact]
    public void DownloadManifestReadsListFromSettingAddress() {
        int port = new Random().Next(20000, 60000);
        string url = "http://127.0.0.1:" + port + "/api/steam-favorites/";
        using (HttpListener listener = new HttpListener()) {
            listener.Prefixes.Add(url);
            listener.Start();
            // DownloadManifest reads its address from this variable. The finally block clears it
            // so that other tests are not affected.
            Environment.SetEnvironmentVariable("SYNETRA_MANIFEST_URL", url);
            try {
                Task.Run(() => Serve(listener, Islands));
                Assert.Equal(new[] { "Island", "Ragnarok" }, FavoritesCore.DownloadManifest().clusters.Select(cluster => cluster.name));
                // Serve answers one request, so each download needs its own Task.Run. An octet of
                // 300 makes the downloaded list fail validation.
                Task.Run(() => Serve(listener, Islands.Replace("10.0.0.3", "10.0.0.300")));
                Assert.Throws<InvalidDataException>(() => FavoritesCore.DownloadManifest());
            } finally { Environment.SetEnvironmentVariable("SYNETRA_MANIFEST_URL", null); }
        }
    }

    /// <summary>
    /// Blocks until one request arrives, writes the JSON as UTF-8 and closes that response.
    /// </summary>
    private static void Serve(HttpListener listener, string json) {
        HttpListenerContext context = listener.GetContext();
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
