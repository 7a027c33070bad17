/*
 * Parses a tab-separated manifest into version, date, notes and two entry lists, keeps the raw
 * text for caching, and compares the entries with the files under a root folder. Every entry is a
 * four-element array: the lowercased hash, the second column unchanged, the relative path with
 * backslashes, and its source list "files" or "base". Diff returns the entries that are missing,
 * differ in hash or can't be read. Content entries first check Launcher's record to avoid hashing,
 * and base entries are added only on a fresh install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// manifest 포맷(version/date/note/file/base)의 파싱·해시·진단.

class Manifest
{
    public string Raw;
    public string Version = string.Empty, Date = string.Empty;
    public List<string[]> Files = new List<string[]>();   // [0]=sha [2]=rel [3]=files
    public List<string[]> Base = new List<string[]>();     // [0]=sha [2]=rel [3]=base(최초 설치 시에만)
    public List<string> Notes = new List<string>();        // 업데이트 노트(원본 순서)

    public static Manifest Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        Manifest m = new Manifest { Raw = text };
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string[] p = raw.Split('\t');
            // Lines with fewer than two columns are ignored, and file or base lines need four
            // columns.
            if (p.Length < 2) continue;
            if (p[0] == "version") { m.Version = p[1].Trim(); continue; }
            if (p[0] == "date") { m.Date = p[1].Trim(); continue; }
            if (p[0] == "note") { m.Notes.Add(p[1]); continue; }
            // The hash is lowercased to match the lowercase hex that Sha returns.
            if (p[0] == "file" && p.Length >= 4) m.Files.Add(new string[] { p[1].Trim().ToLowerInvariant(), p[2].Trim(), p[3].Trim().Replace('/', '\\'), "files" });
            else if (p[0] == "base" && p.Length >= 4) m.Base.Add(new string[] { p[1].Trim().ToLowerInvariant(), p[2].Trim(), p[3].Trim().Replace('/', '\\'), "base" });
        }
        // A manifest without file entries yields null, just like empty text.
        return m.Files.Count == 0 ? null : m;
    }

    static string CacheDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELBEREX", "HostProgram"); }
    /// <summary>
    /// Returns null when the cache is missing, unreadable or unparsable.
    /// </summary>
    public static Manifest LoadCache() { try { string f = Path.Combine(CacheDir(), "latest.txt"); if (File.Exists(f)) return Parse(File.ReadAllText(f, Encoding.UTF8)); } catch { } return null; }
    public void SaveCache() { try { Directory.CreateDirectory(CacheDir()); File.WriteAllText(Path.Combine(CacheDir(), "latest.txt"), Raw, Encoding.UTF8); } catch { } }
    /// <summary>
    /// Returns 64 lowercase hex characters, and throws if the file can't be opened, which callers
    /// catch.
    /// </summary>
    public static string Sha(string path)
    {
        using (FileStream fs = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }
    // Data/Macro = 환경설정(받아서 갱신, 덮어쓰기), Code·런처 = 프로그램(잠겼으면 패치 필요)
    public static bool IsContent(string rel) { return rel.StartsWith(@"Macro\", StringComparison.OrdinalIgnoreCase) || rel.StartsWith(@"Data\", StringComparison.OrdinalIgnoreCase); }
    public List<string[]> Diff(string root, bool withContent = true)
    {
        List<string[]> todo = new List<string[]>();
        // The record is loaded only when content is checked, so rec is null exactly when content
        // entries are skipped.
        Dictionary<string, string> rec = withContent ? Launcher.LoadRecord() : null;
        foreach (string[] f in Files)
        {
            string path = Path.Combine(root, f[2]);
            bool content = IsContent(f[2]);
            if (content && !withContent) continue;
            // With withContent false, only entries under Code are checked.
            if (!withContent && !f[2].StartsWith(@"Code\", StringComparison.OrdinalIgnoreCase)) continue;  // 콘텐츠 제외 시: Code만 검사
            try
            {
                if (!File.Exists(path)) todo.Add(f);
                else if (content)
                {
                    // A path recorded with this same hash is not hashed again.
                    string done; if (rec.TryGetValue(f[2], out done) && done == f[0]) continue;   // 이미 받았거나 갖고 있던 판
                    if (Sha(path) != f[0]) todo.Add(f);                                           // 갱신은 무조건 받는다(수동 수정분은 원본으로 대체)
                    // 수정이 없는 파일은 SaveRecord가 기록하므로 다음 판에서는 해시를 다시 재지 않는다.
                }
                else if (Sha(path) != f[0]) todo.Add(f);
            }
            catch { todo.Add(f); }
        }
        // Base entries count only when Data\SystemData.ini is missing, and each is added only if
        // its file is absent and no queued entry has the same path, compared case-insensitively.
        if (IsFreshInstall(root))
            foreach (string[] f in Base)
                if (!File.Exists(Path.Combine(root, f[2])) && !todo.Exists(delegate(string[] x) { return string.Equals(x[2], f[2], StringComparison.OrdinalIgnoreCase); }))
                    todo.Add(f);
        return todo;
    }
    public static bool IsFreshInstall(string root) { return !File.Exists(Path.Combine(root, @"Data\SystemData.ini")); }

}
