using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

internal static class Launcher
{
    static string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Per-user data folder, passed to the server as AUCTION_DATA_DIR and also holding the Chromium
    /// profile.
    /// </summary>
    static string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaVel", "AuctionBlog");
    static Process worker;
    /// <summary>
    /// Collects every window process started by OpenUI so the exit handler can close them; entries
    /// are never removed.
    /// </summary>
    static List<Process> uiProcesses = new List<Process>();
    static NotifyIcon tray;

    static void OpenUI()
    {
        string chrome = Path.Combine(root, "runtime", "chromium", "chrome.exe");
        if (!File.Exists(chrome)) throw new Exception("배포 폴더의 Chromium 파일이 없습니다. 폴더 전체를 다시 압축 해제하세요.");
        // --app opens the local page in a window without browser chrome, and the fixed
        // --user-data-dir keeps this profile separate from other Chromium use.
        var ps = new ProcessStartInfo(chrome, "--app=http://127.0.0.1:4319/ --user-data-dir=\"" + Path.Combine(data, "ui-profile") + "\" --no-first-run --no-default-browser-check");
        ps.UseShellExecute = false;
        uiProcesses.Add(Process.Start(ps));
    }

    /// <summary>
    /// Returns true when the server accepted the stop request or is already gone.
    /// </summary>
    static bool Shutdown()
    {
        try
        {
            var get = WebRequest.Create("http://127.0.0.1:4319/");
            get.Timeout = 3000;
            string html; using (var response = get.GetResponse()) using (var r = new StreamReader(response.GetResponseStream())) html = r.ReadToEnd();
            // The CSRF token is read from a meta tag on the start page and sent back as a header;
            // with no match an empty token is sent.
            string token = Regex.Match(html, "name=\"csrf\" content=\"([a-f0-9]+)\"").Groups[1].Value;
            var post = WebRequest.Create("http://127.0.0.1:4319/api/shutdown");
            post.Method = "POST"; post.ContentType = "application/json";
            post.Headers["x-auction-csrf"] = token; post.Timeout = 10000;
            var b = Encoding.UTF8.GetBytes("{}");
            post.ContentLength = b.Length;
            using (var s = post.GetRequestStream()) s.Write(b, 0, b.Length);
            using (post.GetResponse()) { }
            return true;
        }
        catch
        {
            // Any failure, including a refused POST, counts as stopped only if the worker is null
            // or has exited, so a running server that refuses keeps the launcher open.
            return worker == null || worker.HasExited;
        }
    }

    [STAThread]
    static void Main()
    {
        bool createdNew;
        // The mutex is held for the whole of Main, so any launch started meanwhile sees createdNew
        // as false.
        using (new Mutex(true, "Local\\RalneLin", out createdNew))
        {
            if (!createdNew)
            {
                try { OpenUI(); } catch { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Directory.CreateDirectory(data);
                string node = Path.Combine(root, "runtime", "node.exe");
                string server = Path.Combine(root, "app", "server.mjs");
                if (!File.Exists(node) || !File.Exists(server)) throw new Exception("필수 실행 파일이 없습니다. 실행파일만 옮기지 말고 배포 폴더 전체를 사용하세요.");
                var ps = new ProcessStartInfo(node, "\"" + server + "\"");
                ps.WorkingDirectory = root; ps.UseShellExecute = false; ps.CreateNoWindow = true;
                ps.EnvironmentVariables["AUCTION_DATA_DIR"] = data;
                ps.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = Path.Combine(root, "runtime", "browsers");
                ps.RedirectStandardOutput = true; ps.RedirectStandardError = true;
                worker = Process.Start(ps);
                // The empty handlers plus asynchronous reads keep the redirected pipes drained so
                // the server's writes don't stall.
                worker.OutputDataReceived += delegate { }; worker.ErrorDataReceived += delegate { };
                worker.BeginOutputReadLine(); worker.BeginErrorReadLine();
                bool ready = false;
                // Up to 60 tries, each a 500 ms request plus a 250 ms sleep, wait roughly 15 to 45
                // seconds; a worker that exits early, such as when the port is taken, fails at
                // once.
                for (int i = 0; i < 60; i++)
                {
                    if (worker.HasExited) throw new Exception("프로그램을 시작하지 못했습니다. 4319 포트를 사용하는 프로그램이 있는지 확인하세요.");
                    try
                    {
                        var h = WebRequest.Create("http://127.0.0.1:4319/health");
                        h.Timeout = 500;
                        using (var response = h.GetResponse()) using (var r = new StreamReader(response.GetResponseStream()))
                            if (r.ReadToEnd().Contains("auction-automation")) { ready = true; break; }
                    }
                    catch { }
                    Thread.Sleep(250);
                }
                if (!ready) throw new Exception("로컬 프로그램 시작을 확인하지 못했습니다.");
                tray = new NotifyIcon();
                tray.Icon = SystemIcons.Application;
                tray.Text = "예시상점 경매 업무 자동화";
                tray.Visible = true;
                var menu = new ContextMenuStrip();
                menu.Items.Add("프로그램 열기", null, delegate { OpenUI(); });
                menu.Items.Add("프로그램 종료", null, delegate
                {
                    if (Shutdown()) Application.Exit();
                    else MessageBox.Show("현재 작업이 실행 중입니다. 완료 후 다시 종료하세요.", "예시상점 경매 업무 자동화");
                });
                tray.ContextMenuStrip = menu; tray.DoubleClick += delegate { OpenUI(); };
                worker.EnableRaisingEvents = true;
                // If the server stops on its own, the launcher exits too instead of leaving an
                // idle tray icon.
                worker.Exited += delegate { Application.Exit(); };
                Application.ApplicationExit += delegate
                {
                    if (tray != null) tray.Visible = false;
                    // Waits up to 5 seconds after the stop request; errors are ignored so window
                    // cleanup still runs.
                    try { if (worker != null && !worker.HasExited) { Shutdown(); worker.WaitForExit(5000); } } catch { }
                    // Refresh updates the cached window handle before CloseMainWindow asks the
                    // window to close.
                    foreach (var ui in uiProcesses) try { if (!ui.HasExited) { ui.Refresh(); ui.CloseMainWindow(); } } catch { }
                };
                OpenUI();
                // Runs a message loop with no form, kept alive by the tray icon until
                // Application.Exit.
                Application.Run();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "예시상점 경매 업무 자동화", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Startup failed, so a server that did start is killed rather than left running
                // without a tray icon, and a tray icon already shown is taken down.
                if (tray != null) tray.Visible = false;
                try { if (worker != null && !worker.HasExited) worker.Kill(); } catch { }
            }
        }
    }
}
