/*
 * Tests of the launcher's jobs and the rules they rest on. Every test sets Launcher.Root to a new
 * temporary folder; the run's HOME/XDG_DATA_HOME (LocalApplicationData) is a temporary folder set
 * by the README's test command. Form tests run against stubs/release_server.py on a free port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own Root through the
/// constructor, and Dispose removes that Root.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Four folders above the test binary's base directory; the stubs folder is looked up under it.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// Static, so the release folder is shared by the whole run and rebuilt by each Serve call.
    /// </summary>
    static readonly string Release = Path.Combine(Path.GetTempPath(), "release_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Started once per run and killed when the AppDomain unloads.
    /// </summary>
    static Process server;

    public LauncherTests()
    {
        Launcher.Root = Path.Combine(Path.GetTempPath(), "root_" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(Launcher.Root);
        // The record lives in DataDir, outside Root, so a record left by an earlier test would
        // otherwise carry over.
        try { File.Delete(Path.Combine(Launcher.DataDir(), "update_record.txt")); } catch { }
    }
    public void Dispose() { try { Directory.Delete(Launcher.Root, true); } catch { } }

    static string At(string rel) { return Path.Combine(Launcher.Root, rel); }
    static void Write(string rel, string text) { File.WriteAllText(At(rel), text); }
    /// <summary>
    /// Builds a manifest line: kind, Sha of a temporary copy, length and relative path. The length
    /// is the character count, which matches the byte count for the ASCII texts used here.
    /// </summary>
    static string Line(string kind, string rel, string text) { string p = Path.GetTempFileName(); File.WriteAllText(p, text); return kind + "\t" + Manifest.Sha(p) + "\t" + text.Length + "\t" + rel; }

    // 릴리스 폴더를 새로 만들고 stub 서버를 (한 번) 띄운다.
    static void Serve(Dictionary<string, string> files)
    {
        // Rebuilt on every call so files from an earlier test are no longer served.
        if (Directory.Exists(Release)) Directory.Delete(Release, true);
        Directory.CreateDirectory(Release);
        File.WriteAllText(Path.Combine(Release, "header.txt"), "version\t2.0\ndate\t2026-12-24\nnote\tfix\n");
        foreach (KeyValuePair<string, string> kv in files)
        {
            // Backslash keys become real subfolders on the local file system.
            string p = Path.Combine(Release, kv.Key.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, kv.Value);
        }
        // A server that is already running keeps serving the rebuilt folder.
        if (server != null) return;
        // Binding to port 0 picks a free port; the listener is stopped so the server can take that
        // port.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "release_server.py") + "\" \"" + Release + "\" " + port) { UseShellExecute = false });
        AppDomain.CurrentDomain.DomainUnload += delegate { try { server.Kill(); } catch { } };
        // Points Remote at the local server by setting its static Site field through reflection.
        typeof(Remote).GetField("Site").SetValue(null, "http://127.0.0.1:" + port);
        // Polls up to 50 times, sleeping 100 ms between attempts. If the server never answers,
        // Serve returns silently and later asserts fail.
        for (int i = 0; i < 50; i++) { try { Remote.GetText("latest.txt", 1000); return; } catch { Thread.Sleep(100); } }
    }

    class TestForm : LauncherForm
    {
        public readonly List<string> Said = new List<string>();
        /// <summary>
        /// Collects messages instead of showing blocking message boxes.
        /// </summary>
        protected override void Say(string text) { Said.Add(text); }
        /// <summary>
        /// The server label's initial text also ends with periods. After Fetch it ends with ")",
        /// which leaves the status label as the match.
        /// </summary>
        public string Status { get { foreach (Control c in Controls) if (c is Label && c.Text.EndsWith(".")) return c.Text; return null; } }
    }

    [Fact]
    public void Parse_ReadsLinesAndSkipsShortOnes()
    {
        // Expected results: the version is trimmed, "/" becomes "\", the hash is lowercased and
        // the list name is appended. "file\tshort" and "junk" are dropped.
        Manifest m = Manifest.Parse("version\t1.2 \r\ndate\t2026-01-01\nnote\ta\nnote\tb\nfile\tABC\t3\tData/A.ini\nbase\tDEF\tx\tData\\S.ini\nfile\tshort\njunk\n");
        Assert.Equal("1.2", m.Version);
        Assert.Equal("2026-01-01", m.Date);
        Assert.Equal(new[] { "a", "b" }, m.Notes);
        Assert.Equal(new[] { "abc", "3", @"Data\A.ini", "files" }, m.Files[0]);
        Assert.Equal(1, m.Files.Count);
        Assert.Equal(new[] { "def", "x", @"Data\S.ini", "base" }, m.Base[0]);
        // Parse gives null here and for empty text; Fetch treats either case as a failed fetch.
        Assert.Null(Manifest.Parse("version\t1.2\nbase\tDEF\t1\tx"));
        Assert.Null(Manifest.Parse(""));
    }

    [Fact]
    public void Diff_QueuesMissingAndChangedFiles()
    {
        // Writing SystemData.ini keeps the base line out of the queue.
        Write(@"Code\a.dll", "same"); Write(@"Code\b.dll", "old"); Write(@"Data\SystemData.ini", "s");
        // a.dll matches, b.dll differs and c.dll is missing, so only b.dll and c.dll are queued.
        Manifest m = Manifest.Parse(Line("file", @"Code\a.dll", "same") + "\n" + Line("file", @"Code\b.dll", "new") + "\n" + Line("file", @"Code\c.dll", "c") + "\n" + Line("base", @"Data\Base.ini", "b"));
        List<string[]> todo = m.Diff(Launcher.Root);
        Assert.Equal(new[] { @"Code\b.dll", @"Code\c.dll" }, todo.ConvertAll(f => f[2]));
    }

    [Fact]
    public void Diff_ContentRulesAndBaseOnFreshInstall()
    {
        Write(@"Data\A.ini", "edited");
        // A.ini appears once as a file, x.dll as both file and base, and B.ini twice as base.
        string manifest = Line("file", @"Data\A.ini", "a") + "\n" + Line("file", @"Code\x.dll", "x") + "\n" + Line("base", @"Code\x.dll", "x") + "\n" + Line("base", @"Data\B.ini", "b") + "\n" + Line("base", @"Data\B.ini", "b");
        Manifest m = Manifest.Parse(manifest);
        // 새 설치: base 항목은 같은 경로가 없을 때 한 번만 더한다.
        Assert.Equal(new[] { @"Data\A.ini", @"Code\x.dll", @"Data\B.ini" }, m.Diff(Launcher.Root).ConvertAll(f => f[2]));
        // 같은 해시로 기록된 콘텐츠는 해시를 재지 않고 건너뛴다; SystemData.ini가 있으면 base는 없다.
        File.WriteAllText(Path.Combine(Launcher.DataDir(), "update_record.txt"), m.Files[0][0] + "\t" + @"Data\A.ini" + "\r\n");
        Write(@"Data\SystemData.ini", "s");
        Assert.Equal(new[] { @"Code\x.dll" }, m.Diff(Launcher.Root).ConvertAll(f => f[2]));
        Write(@"Data\A.ini", "a");
        // A.ini now matches. With false, only Code entries are checked, leaving x.dll.
        Assert.Equal(new[] { @"Code\x.dll" }, m.Diff(Launcher.Root, false).ConvertAll(f => f[2]));
    }

    [Fact]
    public void SaveRecord_RecordsOnlyMatchingContent_AndLoadRecordFallsBackToBundled()
    {
        Write(@"Code\update_record.txt", "h1\tData\\Bundled.ini\r\n");
        // The constructor removed the DataDir record, so the copy bundled in Code is read.
        Assert.Equal("h1", Launcher.LoadRecord()[@"Data\Bundled.ini"]);
        Write(@"Data\A.ini", "a"); Write(@"Data\B.ini", "changed"); Write(@"Code\c.dll", "c");
        // B.ini differs from its manifest hash and c.dll sits under Code; only A.ini is added
        // beside the bundled entry.
        Launcher.SaveRecord(Manifest.Parse(Line("file", @"Data\A.ini", "a") + "\n" + Line("file", @"Data\B.ini", "b") + "\n" + Line("file", @"Code\c.dll", "c")));
        Dictionary<string, string> r = Launcher.LoadRecord();
        Assert.True(r.ContainsKey(@"Data\A.ini") && r.ContainsKey(@"Data\Bundled.ini"));
        Assert.False(r.ContainsKey(@"Data\B.ini") || r.ContainsKey(@"Code\c.dll"));
    }

    [Fact]
    public void RegisterModels_FillsFirstEmptySlotOnly()
    {
        string list = @"Data\ModelData\ModelList.ini";
        Write(list, "[ModelListData]\r\nModel1=Old.ini\r\nModel2=0\r\nModel3=0\r\n[Other]\r\nX=0\r\n");
        Write(@"Data\ModelData\New.ini", "[Index]\r\n"); Write(@"Data\ModelData\Old.ini", "[Index]\r\n");
        Write(@"Data\ModelData\Vendor.ini", "[Vendor]\r\n");
        string[] got = { @"Data\ModelData\New.ini", @"Data\ModelData\Old.ini", @"Data\ModelData\Vendor.ini", list };
        // Only New.ini is registered, into Model2, the first slot holding 0; Model3 and the
        // [Other] section stay unchanged.
        Assert.Equal(1, Launcher.RegisterModels(Array.ConvertAll(got, r => new[] { "", "", r, "files" })));
        Assert.Equal("[ModelListData]\r\nModel1=Old.ini\r\nModel2=New.ini\r\nModel3=0\r\n[Other]\r\nX=0\r\n", File.ReadAllText(At(list)));
        Write(list, "[ModelListData]\r\nModel1=Old.ini\r\n");
        // With no slot holding 0, nothing is registered.
        Assert.Equal(0, Launcher.RegisterModels(new[] { new[] { "", "", @"Data\ModelData\New.ini", "files" } }));
    }

    [Fact]
    public void EnsureCode_UnpacksOnceAndSkipsEntriesOutsideRoot()
    {
        string outside = Path.Combine(Path.GetTempPath(), "outside_" + Guid.NewGuid().ToString("N") + ".txt");
        // The archive holds one normal entry and one absolute path outside Root.
        using (ZipArchive z = ZipFile.Open(At("HostProgram.son"), ZipArchiveMode.Create))
        {
            foreach (string n in new[] { "Code/bin/x64/Debug/HostProgram.exe", outside })
                using (StreamWriter w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("v1");
        }
        Launcher.EnsureCode();
        Assert.Equal("v1", File.ReadAllText(At(Launcher.InnerRel)));
        // A .son marker beside the unpacked files stores the archive's Sha.
        Assert.Equal(Manifest.Sha(At("HostProgram.son")), File.ReadAllText(At(@"Code\bin\x64\Debug\.son")));
        Assert.False(File.Exists(outside));
        Write(Launcher.InnerRel, "kept");
        // A second call leaves the edited file alone.
        Launcher.EnsureCode();
        Assert.Equal("kept", File.ReadAllText(At(Launcher.InnerRel)));
    }

    [Fact]
    public void StartProgram_WithoutInnerExe_ReturnsKoreanError()
    {
        string error;
        // Root is empty here, so the inner program cannot be found.
        Assert.False(Launcher.StartProgram(out error));
        Assert.StartsWith("프로그램 파일을 찾을 수 없습니다.", error);
    }

    [Fact]
    public void Form_CheckFindsChangedFile_AndUpdateInstallsRecordsAndRegisters()
    {
        // The three served files (a changed A.ini, a new model and a base file) account for the
        // "3개" status.
        Serve(new Dictionary<string, string> { { @"Data\ModelData\Foo.ini", "[Index]\r\n" }, { @"Data\A.ini", "new" }, { @"base\Data\SystemData.ini", "s" } });
        Write(@"Data\A.ini", "old");
        Write(@"Data\ModelData\ModelList.ini", "[ModelListData]\r\nModel1=0\r\n");
        TestForm form = new TestForm();
        // Join covers both the fetch and Check, since they run on the same thread.
        form.Fetch().Join();
        Assert.Equal("3개 파일을 업데이트해야 합니다.", form.Status);
        form.ApplyUpdate().Join();
        Assert.Empty(form.Said);
        Assert.Equal("new", File.ReadAllText(At(@"Data\A.ini")));
        Assert.Equal("s", File.ReadAllText(At(@"Data\SystemData.ini")));
        Assert.Contains("Model1=Foo.ini", File.ReadAllText(At(@"Data\ModelData\ModelList.ini")));
        Assert.True(Launcher.LoadRecord().ContainsKey(@"Data\A.ini"));
        Assert.Equal("최신 상태입니다.", form.Status);
        Assert.False(Directory.Exists(At(".update")));
    }

    [Fact]
    public void Form_FailedDownloadLeavesFilesAndSaysError()
    {
        Serve(new Dictionary<string, string> { { @"Data\A.ini", "new" } });
        Write(@"Data\A.ini", "old");
        TestForm form = new TestForm();
        form.Fetch().Join();
        // Removing the served folder after Fetch makes the download fail, while the installed
        // A.ini must stay "old".
        Directory.Delete(Path.Combine(Release, "Data"), true);
        form.ApplyUpdate().Join();
        Assert.Equal("old", File.ReadAllText(At(@"Data\A.ini")));
        Assert.StartsWith("업데이트하지 못했습니다.", form.Said[0]);
    }

    [Fact]
    public void Form_StartRunsInnerProgramFromLauncher()
    {
        string inner = Path.Combine(Repo, "stubs", "inner", "bin", "Debug", "net48", "HostProgram.exe");
        Serve(new Dictionary<string, string> { { "x.txt", "x" } });
        // Copied to InnerRel under Root as a flat file name.
        File.Copy(inner, At(Launcher.InnerRel));
        // Mono는 실행할 때만 '\'를 '/'로 바꾸므로 같은 파일을 실제 하위 폴더에도 둔다.
        string dir = Path.Combine(Launcher.Root, "Code", "bin", "x64", "Debug");
        Directory.CreateDirectory(dir);
        File.Copy(inner, Path.Combine(dir, "HostProgram.exe"));
        TestForm form = new TestForm();
        form.Fetch().Join();
        form.StartClicked().Join();
        Assert.Empty(form.Said);
        // 안쪽 프로그램은 받은 경로(Root의 평평한 파일 이름)를 기준 폴더로 쓴다.
        string output = At("inner_out.txt");
        // Waits up to 100 × 100 ms for the inner program to write its output.
        for (int i = 0; i < 100 && !File.Exists(output); i++) Thread.Sleep(100);
        Assert.StartsWith("--from-launcher", File.ReadAllText(output));
    }
}
