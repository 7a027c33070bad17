/*
 * The launcher's main window, built in code. On load it shows the local version, fetches the
 * server's manifest on a worker thread (falling back to the cached copy) and checks which files
 * need updating. The update button downloads the queued entries into Root\.update first and moves
 * them into place only when every download succeeded; the start button runs the inner program.
 * Network and hashing run off the UI thread, and the controls are updated through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// 런처 메인 창
internal class LauncherForm : Form
{
    /// <summary>
    /// Timeout handed to Remote.GetText when fetching latest.txt; the tests' readiness probe passes
    /// a smaller value of its own.
    /// </summary>
    const int FetchTimeout = 10000;
    readonly Label localLabel, serverLabel, statusLabel;
    readonly TextBox notesBox;
    readonly ProgressBar progress;
    readonly Button updateButton, startButton;
    /// <summary>
    /// Manifest last shown, from the server or from the cache; it stays null when neither was
    /// available, and then Check is never run for it.
    /// </summary>
    Manifest manifest;
    /// <summary>
    /// Entries queued by Manifest.Diff. Index 1 is parsed as a byte size and index 2 is the path
    /// relative to Root.
    /// </summary>
    List<string[]> todo = new List<string[]>();

    public LauncherForm()
    {
        Text = "HostProgram 런처";
        ClientSize = new Size(480, 330);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        localLabel = new Label { Location = new Point(12, 12), Size = new Size(456, 20) };
        serverLabel = new Label { Location = new Point(12, 36), Size = new Size(456, 20), Text = "서버 버전: 확인 중..." };
        notesBox = new TextBox { Location = new Point(12, 60), Size = new Size(456, 170), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        progress = new ProgressBar { Location = new Point(12, 240), Size = new Size(456, 18) };
        statusLabel = new Label { Location = new Point(12, 266), Size = new Size(456, 20) };
        updateButton = new Button { Location = new Point(292, 292), Size = new Size(85, 28), Text = "업데이트", Enabled = false };
        startButton = new Button { Location = new Point(383, 292), Size = new Size(85, 28), Text = "실행" };
        // The handlers drop the returned Thread; tests call these methods directly and Join the
        // thread.
        updateButton.Click += delegate { ApplyUpdate(); };
        startButton.Click += delegate { StartClicked(); };
        Controls.AddRange(new Control[] { localLabel, serverLabel, notesBox, progress, statusLabel, updateButton, startButton });
        ShowLocalVersion();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Fetch();
    }

    void ShowLocalVersion() { localLabel.Text = "설치된 버전: " + Launcher.LocalVersion(); }
    /// <summary>
    /// From a worker thread, Invoke is synchronous, so the worker waits until the delegate has run
    /// on the UI thread; otherwise the delegate runs inline.
    /// </summary>
    void Ui(Action a) { if (InvokeRequired) Invoke(a); else a(); }
    /// <summary>
    /// Background threads do not keep the process alive after the window closes. The thread is
    /// returned so callers can Join it.
    /// </summary>
    Thread Run(ThreadStart work) { Thread t = new Thread(work) { IsBackground = true }; t.Start(); return t; }
    // 안내 메시지(창을 막지 않는 테스트에서는 대체된다).
    protected virtual void Say(string text) { Ui(delegate { MessageBox.Show(this, text, Text); }); }

    // 서버의 manifest를 받아 보여 주고 업데이트할 파일을 확인한다.
    internal Thread Fetch()
    {
        return Run(delegate
        {
            Manifest m = null;
            // Any exception from the request or from parsing is swallowed. A null result from
            // Parse is handled the same way as a failed request: both fall back to the cache.
            try { m = Manifest.Parse(Remote.GetText("latest.txt", FetchTimeout)); } catch { }
            // Remembered so that Check keeps the "showing saved information" prefix in front of
            // its own status text.
            bool cached = m == null;
            if (cached) m = Manifest.LoadCache();
            Ui(delegate
            {
                // Assigned even when null, so a later ApplyUpdate or StartClicked sees that no
                // manifest is available.
                manifest = m;
                if (m == null) { serverLabel.Text = "서버 버전: 알 수 없음"; statusLabel.Text = "서버에 연결할 수 없습니다."; return; }
                serverLabel.Text = "서버 버전: " + m.Version + " (" + m.Date + ")";
                notesBox.Text = string.Join("\r\n", m.Notes);
                if (cached) statusLabel.Text = "서버에 연결할 수 없어 저장된 정보를 표시합니다.";
            });
            // Runs on the same worker after the synchronous Ui call, so the manifest field is
            // already set when Check reads it.
            if (m != null) Check(cached);
        });
    }

    // 받을 파일 목록을 다시 구한다(작업 스레드에서 부른다).
    void Check(bool cached)
    {
        // The list is computed before entering Ui, so the UI thread only swaps in the finished
        // result.
        List<string[]> list = manifest.Diff(Launcher.Root);
        Ui(delegate
        {
            todo = list;
            // With 3 entries this reads "3개 파일을 업데이트해야 합니다."; with 0 entries it reads "최신 상태입니다.".
            string s = list.Count > 0 ? list.Count + "개 파일을 업데이트해야 합니다." : "최신 상태입니다.";
            statusLabel.Text = cached ? "서버에 연결할 수 없어 저장된 정보를 표시합니다. " + s : s;
            updateButton.Enabled = list.Count > 0;
        });
    }

    internal Thread ApplyUpdate()
    {
        // Both buttons are disabled on the UI thread before the worker starts, so a second click
        // cannot start a parallel update or a launch.
        updateButton.Enabled = false; startButton.Enabled = false;
        List<string[]> got = todo;
        Manifest m = manifest;
        return Run(delegate
        {
            try { UpdateFiles(m, got); }
            finally { Ui(delegate { startButton.Enabled = true; updateButton.Enabled = todo.Count > 0; }); }
        });
    }

    void UpdateFiles(Manifest m, List<string[]> got)
    {
        // Only entries under Code\ (compared case-insensitively) need the program closed;
        // data-only updates go ahead while it runs.
        if (got.Exists(delegate(string[] f) { return f[2].StartsWith(@"Code\", StringComparison.OrdinalIgnoreCase); }) && Launcher.ProgramRunning())
        {
            Say("프로그램이 실행 중입니다. 프로그램을 먼저 종료해 주세요.");
            return;
        }
        string stage = Path.Combine(Launcher.Root, ".update");
        long total = 0, done = 0, size;
        // Sizes that do not parse add 0. For example, sizes "10" and "x" give total 10, so the bar
        // can reach the 100 cap early.
        foreach (string[] f in got) if (long.TryParse(f[1], out size)) total += size;
        try
        {
            // 모두 받은 뒤에만 옮기므로 실패하면 설치된 파일은 그대로 남는다.
            foreach (string[] f in got)
            {
                string tmp = Path.Combine(stage, f[2]);
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                // Captured per file, so the callback's position is the bytes of earlier files plus
                // n bytes of the current file.
                long before = done;
                Ui(delegate { statusLabel.Text = "받는 중: " + f[2]; });
                Remote.Download(f[2], tmp, delegate(long n) { ShowProgress(before + n, total); });
                // Advances by the length actually written to disk, not by the manifest's size.
                done += new FileInfo(tmp).Length;
            }
            // Reached only after every download returned; an exception in any download jumps to
            // catch before any Install runs.
            foreach (string[] f in got) Install(Path.Combine(stage, f[2]), f[2]);
        }
        catch (Exception ex)
        {
            Ui(delegate { statusLabel.Text = "업데이트하지 못했습니다."; });
            Say("업데이트하지 못했습니다.\n" + ex.Message);
            return;
        }
        finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
        // Reached only on success, because catch returns. The finally block has already removed
        // .update by this point.
        Launcher.SaveRecord(m);
        Launcher.RegisterModels(got);
        m.SaveCache();
        Ui(ShowLocalVersion);
        // Recomputes the queue against the same manifest and drops the cached prefix; normally
        // this yields "최신 상태입니다.".
        Check(false);
    }

    void ShowProgress(long n, long total)
    {
        // A total of 0 leaves the bar untouched and avoids division by zero.
        if (total <= 0) return;
        // Example: n = 50 and total = 200 gives 25.
        Ui(delegate { progress.Value = (int)Math.Min(100, n * 100 / total); });
    }

    // 실행 중인 런처(HostProgram.exe)와 HostPatch.exe는 지울 수 없으므로 .old로 바꿔 두고 Main이 다음 시작 때 지운다.
    static void Install(string src, string rel)
    {
        string dest = Path.Combine(Launcher.Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        if (File.Exists(dest))
        {
            // Clears attributes such as read-only so the delete or move that follows can succeed.
            File.SetAttributes(dest, FileAttributes.Normal);
            if (rel.Equals("HostProgram.exe", StringComparison.OrdinalIgnoreCase) || rel.Equals("HostPatch.exe", StringComparison.OrdinalIgnoreCase))
            {
                string old = dest + ".old";
                // File.Move fails when the target exists, so a leftover .old from an earlier
                // update is removed first.
                if (File.Exists(old)) File.Delete(old);
                File.Move(dest, old);
            }
            else File.Delete(dest);
        }
        File.Move(src, dest);
    }

    internal Thread StartClicked()
    {
        startButton.Enabled = false;
        Manifest m = manifest;
        return Run(delegate
        {
            // Set only when the Exited handler will re-enable the button; otherwise the finally
            // block re-enables it on every early return.
            bool running = false;
            try
            {
                if (Launcher.ProgramRunning()) { Say("프로그램이 이미 실행 중입니다."); return; }
                // 실행 전에는 프로그램(Code) 파일만 확인한다.
                int stale = m == null ? 0 : m.Diff(Launcher.Root, false).Count;
                if (stale > 0) { Say("프로그램 파일 " + stale + "개가 최신이 아닙니다. 업데이트한 뒤 실행해 주세요."); return; }
                string error; Process proc;
                if (!Launcher.StartProgram(out error, out proc)) { Say(error); return; }
                if (proc == null) return;
                // 프로그램이 끝나면 실행 버튼을 다시 켠다.
                proc.EnableRaisingEvents = true;
                proc.Exited += delegate { Ui(delegate { startButton.Enabled = true; }); };
                // If the process ended before the handler was attached, running stays false and
                // the finally block re-enables the button. Both paths only set Enabled to true.
                running = !proc.HasExited;
            }
            finally { if (!running) Ui(delegate { startButton.Enabled = true; }); }
        });
    }
}
