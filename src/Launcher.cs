/*
 * Keeps a single launcher running through a named mutex, and otherwise brings the running
 * launcher's window to the front and exits. Main sets Root, deletes leftover .old executables,
 * fixes folder visibility and runs LauncherForm. StartProgram first calls EnsureCode, which
 * unpacks the packaged program only when its SHA-256 differs from a stamp file, and then starts
 * the inner executable. LoadRecord and SaveRecord keep a tab-separated list of hashes for content
 * files so Manifest.Diff can skip hashing files already known to be current. RegisterModels writes
 * newly received model .ini names into empty slots of the model list. Root must be set by Main
 * before any other member is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// HostProgram 런처
internal static class Launcher
{
    public const string Repo = "release-owner/hostprogram-release";
    public const string Branch = "main";
    /// <summary>
    /// Relative to Root; StartProgram launches this path and ProgramRunning compares running
    /// processes against it.
    /// </summary>
    public const string InnerRel = @"Code\bin\x64\Debug\HostProgram.exe";
    public const string VersionRel = @"Code\bin\x64\Debug\version.txt";
    /// <summary>
    /// Set once in Main from the base directory, and every path helper combines with it.
    /// </summary>
    public static string Root;
    /// <summary>
    /// Kept in a static field and passed to GC.KeepAlive at the end of Main, so the mutex stays
    /// owned for as long as the form runs.
    /// </summary>
    static Mutex single;

    // Code/ 등은 숨기고 Data/Log/Macro 는 보이게 한다.
    static readonly string[] HideItems = new string[] { ".git", "Code", "packages", ".update", ".editorconfig", ".gitattributes", ".gitignore", "clear_log.bat", "HostProgram.sln", "Host Program Manual.pptx" };
    static readonly string[] ShowItems = new string[] { "Data", "Log", "Macro" };
    /// <summary>
    /// Clears Hidden and System on the shown folders first, then sets both flags on each hidden
    /// entry; a failure on one item is swallowed so the rest are still processed.
    /// </summary>
    public static void HideFolderItems(string root)
    {
        foreach (string n in ShowItems)   // Data/Log/Macro 는 보이게 만든다(남아있던 숨김 속성 제거)
        {
            try {
                DirectoryInfo d = new DirectoryInfo(Path.Combine(root, n));
                if (d.Exists && (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) d.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System);
            } catch { }
        }
        foreach (string n in HideItems)
        {
            try {
                FileAttributes want = FileAttributes.Hidden | FileAttributes.System;
                string path = Path.Combine(root, n);
                // Directories are handled here and skipped below; attributes are written only when
                // a flag is missing, which avoids needless writes.
                if (Directory.Exists(path)) { DirectoryInfo d = new DirectoryInfo(path); if ((d.Attributes & want) != want) d.Attributes |= want; continue; }
                if (!File.Exists(path)) continue;
                FileAttributes a = File.GetAttributes(path);
                // ORs the flags into the existing attributes, so flags such as ReadOnly are kept.
                if ((a & want) != want) File.SetAttributes(path, a | want);
            } catch { }
        }
    }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

    // 자동 갱신 데이터(환경설정 등) 폴더 — 사용자가 볼 수 있어야 한다
    public static string DataDir()
    {
        // Same folder as Manifest's cache, so the record and the cached manifest sit side by side.
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELBEREX", "HostProgram");
        // A failed create is ignored; the writes that follow then fail inside their own try
        // blocks.
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }

    [STAThread]
    static void Main(string[] args)
    {
        bool created;
        // initiallyOwned is true, so created is false only when another process already holds this
        // name.
        single = new Mutex(true, "SELBEREX_HostProgram_Launcher", out created);
        if (!created)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // Skips this process and any launcher without a main window, because it has
                    // nothing to restore.
                    if (p.Id == Process.GetCurrentProcess().Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    // 9 is the Win32 SW_RESTORE command, which restores a minimized window before
                    // it is brought forward.
                    ShowWindow(p.MainWindowHandle, 9);
                    SetForegroundWindow(p.MainWindowHandle);
                }
            }
            catch { }
            return;
        }
        Root = AppDomain.CurrentDomain.BaseDirectory;
        // OR adds TLS 1.2 to the enabled protocols without turning off any that are already set.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        foreach (string n in new string[] { "HostProgram.exe.old", "HostPatch.exe.old" })
        {
            // Deleting a file that is still running fails, so the file stays until a later start
            // succeeds.
            try { string p = Path.Combine(Root, n); if (File.Exists(p)) File.Delete(p); }
            catch { } // 실행 중이면 실패 → 다음 번에
        }
        HideFolderItems(Root);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
        GC.KeepAlive(single);
    }

    public static bool StartProgram(out string error) { Process p; return StartProgram(out error, out p); }
    /// <summary>
    /// Unpacks HostProgram.son, a zip, into Root. For example, if the stamp holds hash h1 and the
    /// package now hashes to h2, every entry is extracted and the stamp becomes h2. Without a
    /// package nothing happens.
    /// </summary>
    public static void EnsureCode()
    {
        string pkg = Path.Combine(Root, "HostProgram.son");
        if (!File.Exists(pkg)) return;
        string innerExe = Path.Combine(Root, InnerRel);
        string stamp = Path.Combine(Root, @"Code\bin\x64\Debug\.son");
        string sha = Manifest.Sha(pkg);
        // Any read error falls through to extraction, so a stamp that can't be read counts as out
        // of date.
        try { if (File.Exists(innerExe) && File.Exists(stamp) && File.ReadAllText(stamp).Trim() == sha) return; } catch { }
        string rootFull = Path.GetFullPath(Root);
        // The trailing separator stops a sibling such as "C:\AppX\" from passing the prefix test
        // for "C:\App".
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar.ToString())) rootFull += Path.DirectorySeparatorChar;
        using (ZipArchive za = ZipFile.OpenRead(pkg))
        {
            foreach (ZipArchiveEntry e in za.Entries)
            {
                string dest = Path.GetFullPath(Path.Combine(Root, e.FullName.Replace('/', '\\')));
                // Entries that resolve outside Root, for example "..\x.dll", are skipped.
                if (!dest.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                // An entry with an empty Name is a directory entry, so only the folder is created.
                if (string.IsNullOrEmpty(e.Name)) { try { Directory.CreateDirectory(dest); } catch { } continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Resets attributes so the overwrite isn't refused on a file HideFolderItems
                // marked hidden or system.
                try { if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                e.ExtractToFile(dest, true);
            }
        }
        // The stamp is written only after every entry is extracted, so an exception partway
        // through leaves the old stamp and the next start extracts again.
        try { File.WriteAllText(stamp, sha); } catch { }
        // Extraction can recreate items in HideItems without their flags, so they are hidden
        // again.
        try { HideFolderItems(Root); } catch { }
    }
    /// <summary>
    /// Reports failure through error, a Korean message plus the exception text, and returns false
    /// instead of throwing.
    /// </summary>
    public static bool StartProgram(out string error, out Process proc)
    {
        error = null; proc = null;
        try { EnsureCode(); } catch (Exception ex) { error = "프로그램을 준비하지 못했습니다.\n" + ex.Message; return false; }
        string innerExe = Path.Combine(Root, InnerRel);
        if (!File.Exists(innerExe)) { error = "프로그램 파일을 찾을 수 없습니다.\n" + innerExe; return false; }
        try
        {
            // The working directory is the executable's own folder, so relative paths in the
            // started program resolve there.
            proc = Process.Start(new ProcessStartInfo { FileName = innerExe, WorkingDirectory = Path.GetDirectoryName(innerExe), Arguments = "--from-launcher", UseShellExecute = true });
            return true;
        }
        catch (Exception ex) { error = "프로그램을 실행하지 못했습니다.\n" + ex.Message; return false; }
    }
    /// <summary>
    /// Matches by process name and then by the full path of the main module, so a copy of
    /// HostProgram running from another folder doesn't count; processes whose module can't be read
    /// are skipped by the catch.
    /// </summary>
    public static bool ProgramRunning()
    {
        string target = Path.GetFullPath(Path.Combine(Root, InnerRel));
        foreach (Process p in Process.GetProcessesByName("HostProgram"))
        {
            try
            {
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                if (string.Equals(Path.GetFullPath(p.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
        }
        return false;
    }

    // 실행 파일 옆 version.txt의 값을 읽는다(없거나 읽지 못하면 "알 수 없음").
    public static string LocalVersion()
    {
        try
        {
            string path = Path.Combine(Root, VersionRel);
            if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8).Trim();
        }
        catch { }
        return "알 수 없음";
    }

    public static Dictionary<string, string> LoadRecord()
    {
        // Keys are relative paths compared case-insensitively, and values are hashes; a path seen
        // again on a later line overwrites the earlier one.
        Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string path = RecordPath();
        string bundledPath = Path.Combine(Root, @"Code\update_record.txt");
        // Prefers the record in DataDir and falls back to the copy under Code; with neither, the
        // result is empty.
        string loadPath = File.Exists(path) ? path : File.Exists(bundledPath) ? bundledPath : null;
        try
        {
            if (loadPath != null) foreach (string l in File.ReadAllLines(loadPath, Encoding.UTF8))
            {
                string[] p = l.Split('\t');
                // Each line is "hash<TAB>path", so "ab12<TAB>Data\A.ini" gives r["Data\A.ini"] =
                // "ab12". Lines without a tab are ignored.
                if (p.Length >= 2) r[p[1]] = p[0];
            }
        }
        catch { }
        return r;
    }
    // 받거나 일치시킨 콘텐츠(Data⋯/Macro⋯)는 매번 전체 해시를 재지 않도록 기록한다.
    public static void SaveRecord(Manifest m)
    {
        // Records a content file only when it exists on disk and hashes to the manifest's value.
        // Paths already recorded with that hash are skipped without hashing, and existing entries
        // are never removed.
        try
        {
            Dictionary<string, string> r = LoadRecord();
            bool changed = false;
            foreach (string[] f in m.Files)
            {
                if (!Manifest.IsContent(f[2])) continue;
                string path = Path.Combine(Root, f[2]);
                string old; if (r.TryGetValue(f[2], out old) && old == f[0]) continue;
                try { if (File.Exists(path) && Manifest.Sha(path) == f[0]) { r[f[2]] = f[0]; changed = true; } }
                catch { }
            }
            // Rewrites the file only when a new hash was recorded; the output always goes to
            // DataDir and never to the bundled copy.
            if (!changed) return;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in r) sb.Append(kv.Value).Append('\t').Append(kv.Key).Append("\r\n");
            string fileName = RecordPath();
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            // Resets attributes so a hidden or read-only record file can be overwritten.
            if (File.Exists(fileName)) File.SetAttributes(fileName, FileAttributes.Normal);
            // UTF-8 without a BOM, in the same hash, tab, path line format that LoadRecord
            // parses.
            File.WriteAllText(fileName, sb.ToString(), new UTF8Encoding(false));
        }
        catch { }
    }
    static string RecordPath() { return Path.Combine(DataDir(), "update_record.txt"); }

    // 받은 Data/ModelData/*.ini 모델을 ModelList.ini에 등록한다.
    // 등재 조건: 모델이 하나도 선택되지 않은 행(=0 자리표시자)이 있을 때만 그 행에 넣는다.
    // 모든 행이 이미 선택 상태면 건드리지 않는다(사용자가 의도한 선정 해제 보존).
    // [Index]가 없는 비-모델 .ini(벤더 정의 등)는 제외한다.
    public static int RegisterModels(IEnumerable<string[]> got)
    {
        // Returns how many names were written. The list is read and written in the system's
        // default ANSI code page, and it is saved only when at least one name was added.
        int added = 0;
        try
        {
            string listPath = Path.Combine(Root, @"Data\ModelData\ModelList.ini");
            if (!File.Exists(listPath)) return 0;
            Encoding enc = Encoding.Default;
            List<string> lines = new List<string>(File.ReadAllLines(listPath, enc));
            foreach (string[] f in got)
            {
                string rel = f[2];
                if (!rel.StartsWith(@"Data\ModelData\", StringComparison.OrdinalIgnoreCase)) continue;
                // Takes the last path segment, so a file in a subfolder of ModelData is registered
                // by its bare file name.
                string name = rel.Substring(rel.LastIndexOf('\\') + 1);
                if (!name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("ModelList.ini", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    string body = File.ReadAllText(Path.Combine(Root, rel), enc);
                    if (body.IndexOf("[Index]", StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                catch { continue; }
                // The section is searched again for each file against the edited lines, so a slot
                // filled by an earlier file is not reused.
                int s = lines.FindIndex(delegate(string l) { return l.Trim().Equals("[ModelListData]", StringComparison.OrdinalIgnoreCase); });
                if (s < 0) continue;
                bool dup = false;
                int hole = -1;
                // Scans only the lines up to the next "[" header, which ends the section.
                for (int i = s + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
                {
                    string[] kv = lines[i].Split(new char[] { '=' }, 2);
                    if (kv.Length < 2) continue;
                    string ent = kv[1].Trim();
                    // Scanning goes on past the first empty slot, so a name listed further down is
                    // still caught as a duplicate.
                    if (ent.Equals(name, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (hole < 0 && ent == "0") hole = i;
                }
                if (dup || hole < 0) continue;
                // Keeps the key before the first '=' and replaces the value, so "Model3=0" becomes
                // "Model3=Foo.ini".
                lines[hole] = lines[hole].Split(new char[] { '=' })[0] + "=" + name;
                added++;
            }
            if (added > 0)
            {
                File.SetAttributes(listPath, FileAttributes.Normal);
                File.WriteAllText(listPath, string.Join("\r\n", lines) + "\r\n", enc);
            }
        }
        catch { added = 0; }
        return added;
    }
}
