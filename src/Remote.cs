/*
 * Builds GET requests under Site's /api/release/ path and either reads the response as UTF-8 text
 * or streams it into a file while reporting progress. A non-success status makes GetResponse throw
 * a WebException, which reaches the caller.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

// 서버(/api/release) 접근.

static class Remote
{
    // App.config 의 appSettings "Site" 값(없으면 기본 주소).
    public static readonly string Site = ConfigurationManager.AppSettings["Site"] ?? "https://hostprogram-release.example";

    static HttpWebRequest Req(string rel, int timeoutMs)
    {
        // Each segment is escaped on its own, so "Data\My A.ini" becomes "Data/My%20A.ini".
        string[] parts = rel.Replace('\\', '/').Split('/');
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        var h = (HttpWebRequest)WebRequest.Create(Site + "/api/release/" + string.Join("/", parts));
        h.Timeout = timeoutMs; h.ReadWriteTimeout = timeoutMs; h.UserAgent = "HostProgram-Launcher";
        return h;
    }
    public static string GetText(string rel, int timeoutMs)
    {
        using (var r = (HttpWebResponse)Req(rel, timeoutMs).GetResponse())
        using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }
    public static void Download(string rel, string dest, Action<long> progress)
    {
        using (var r = (HttpWebResponse)Req(rel, 60000).GetResponse())
        using (var s = r.GetResponseStream())
        using (var f = File.Create(dest))
        {
            byte[] buf = new byte[65536];
            int n; long total = 0;
            // File.Create truncates dest first, and progress receives the running byte total after
            // each 64 KB chunk.
            while ((n = s.Read(buf, 0, buf.Length)) > 0) { f.Write(buf, 0, n); total += n; if (progress != null) progress(total); }
        }
    }
}
