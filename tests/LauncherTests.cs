using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// An X display with a system tray: Xvfb at 1024x768, trayer at its bottom right.
public sealed class Desktop : IDisposable
{
    /// <summary>
    /// Xvfb starts first, and the constructor sleeps before starting trayer so trayer finds a
    /// display to connect to.
    /// </summary>
    readonly Process xvfb = LauncherTests.Start("Xvfb", ":57 -screen 0 1024x768x24 -nolisten tcp"), trayer;
    /// <summary>
    /// On a 1024x768 screen this panel covers x 924 to 1023 and y 738 to 767, which is where IconX
    /// and IconY point.
    /// </summary>
    public Desktop() { Thread.Sleep(1000); trayer = LauncherTests.Start("trayer", "--edge bottom --align right --widthtype pixel --width 100 --heighttype pixel --height 30"); Thread.Sleep(1000); }
    public void Dispose() { trayer.Kill(); xvfb.Kill(); }
}

public class LauncherTests : IClassFixture<Desktop>, IDisposable
{
    /// <summary>
    /// Climbs from the test output folder to the Release build of the src project; Launch uses it
    /// when it is given no folder.
    /// </summary>
    static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Release/net48"));
    /// <summary>
    /// The short timeout makes Health fail quickly when the server is stopped and does not answer.
    /// </summary>
    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    const int IconX = 1011, IconY = 751; // the only icon in trayer's panel
    /// <summary>
    /// Passed to the launcher as XDG_DATA_HOME, so each test's profile files land here and are
    /// removed in Dispose.
    /// </summary>
    readonly string dataHome = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// pgrep -P can find these only while the launcher lives, so their ids are kept to end them
    /// afterwards.
    /// </summary>
    readonly List<int> children = new List<int>(); // ended by the test even when the launcher is gone
    Process launcher;

    /// <summary>
    /// Output and error are drained by empty handlers, so a process that writes a lot never blocks
    /// on a full pipe.
    /// </summary>
    public static Process Start(string file, string args, string dataHome = null)
    {
        var ps = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        ps.Environment["DISPLAY"] = ":57";
        if (dataHome != null) ps.Environment["XDG_DATA_HOME"] = dataHome;
        var p = Process.Start(ps);
        p.OutputDataReceived += delegate { }; p.ErrorDataReceived += delegate { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    /// <summary>
    /// Reads all output, then waits for exit; empty lines are dropped, so Length counts matches.
    /// </summary>
    static string[] Run(string file, string args)
    {
        var ps = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        ps.Environment["DISPLAY"] = ":57";
        using var p = Process.Start(ps);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Checks at least once, then every 250 ms until the time runs out; it returns false on timeout
    /// and callers assert on that.
    /// </summary>
    static bool WaitFor(Func<bool> done, int seconds = 40)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(250))
            if (done()) return true;
        return false;
    }

    /// <summary>
    /// Counts the windows whose name contains the server address, that is, the open pages.
    /// </summary>
    static int Pages() => Run("xdotool", "search --name 127.0.0.1:4319").Length;

    // The message box; xdotool's search does not match its title here.
    static string Box() => Regex.Match(string.Join("\n", Run("xwininfo", "-root -tree")), "(0x[0-9a-f]+) \"예시상점 경매 업무 자동화\"").Groups[1].Value;

    /// <summary>
    /// Blocks on the request; a refused connection or the 2-second timeout surfaces as an
    /// exception.
    /// </summary>
    static string Get(string path) => http.GetStringAsync("http://127.0.0.1:4319" + path).Result;

    /// <summary>
    /// Any exception counts as no answer.
    /// </summary>
    static bool Health() { try { return Get("/health").Contains("auction-automation"); } catch { return false; } }

    /// <summary>
    /// A zombie's stat holds ") Z ", so a child that was killed but not yet reaped counts as ended.
    /// </summary>
    static bool Alive(int pid) => File.Exists("/proc/" + pid + "/stat") && !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");

    List<int> Children() => Run("pgrep", "-P " + launcher.Id).Select(int.Parse).ToList();

    // With no window manager the page window may lie over trayer's panel, so the panel is raised first.
    static void ClickIcon(string click)
    {
        foreach (var w in Run("xdotool", "search --class trayer")) Run("xdotool", "windowraise " + w);
        Run("xdotool", "mousemove " + IconX + " " + IconY + " " + click);
    }

    // The menu opens with its bottom right corner at the pointer; "프로그램 종료" is its last item.
    static void ChooseExit()
    {
        ClickIcon("click 3");
        Thread.Sleep(1000);
        // 40 pixels left and 12 up from the pointer lands on the menu's last item.
        Run("xdotool", "mousemove " + (IconX - 40) + " " + (IconY - 12) + " click 1");
    }

    // A key pressed while the box is still being laid out is lost, so it is pressed until the box goes.
    static void PressOK() => WaitFor(() => { Run("xdotool", "windowfocus " + Box() + " key Return"); Thread.Sleep(500); return Box() == ""; }, 10);

    /// <summary>
    /// A given folder is expected to fail at startup, so Launch returns at once; the default build
    /// must answer /health and show exactly one page.
    /// </summary>
    void Launch(string folder = null)
    {
        launcher = Start("mono", Path.Combine(folder ?? Built, "Launcher.exe"), dataHome);
        if (folder != null) return;
        Assert.True(WaitFor(Health), "/health never answered");
        Assert.True(WaitFor(() => Pages() == 1), "no page window opened");
        children.AddRange(Children());
    }

    public void Dispose()
    {
        // Children are read before the kill, because afterwards they no longer belong to the
        // launcher.
        if (launcher != null && Alive(launcher.Id)) { children.AddRange(Children()); launcher.Kill(); }
        foreach (var pid in children.Where(Alive)) Run("kill", "-9 " + pid);
        // The result is ignored; this only gives the windows time to close.
        WaitFor(() => Pages() == 0, 10);
        Directory.Delete(dataHome, true);
    }

    [Fact]
    public void StartRunsServerOpensPageAndEndsWithServer()
    {
        Launch();
        // The profile folder under dataHome shows that XDG_DATA_HOME was used.
        Assert.True(Directory.Exists(Path.Combine(dataHome, "MelsaVel", "AuctionBlog", "ui-profile")));
        var post = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:4319/api/shutdown");
        // The csrf token comes from the meta tag in the root page and is sent back as a header.
        post.Headers.Add("x-auction-csrf", Regex.Match(Get("/"), "name=\"csrf\" content=\"([a-f0-9]+)\"").Groups[1].Value);
        Assert.Equal(HttpStatusCode.OK, http.Send(post).StatusCode);
        Assert.True(launcher.WaitForExit(15000), "the launcher outlived its server");
        Assert.True(WaitFor(() => Pages() == 0, 15), "page windows left open");
    }

    [Fact]
    public void DoubleClickOnTrayIconOpensAnotherWindow()
    {
        Launch();
        ClickIcon("click --repeat 2 --delay 100 1");
        Assert.True(WaitFor(() => Pages() == 2), "no second page window");
    }

    [Fact]
    public void ExitFromTrayStopsServerAndLauncher()
    {
        Launch();
        ChooseExit();
        Assert.True(launcher.WaitForExit(15000), "the launcher did not end");
        Assert.False(Health());
        Assert.True(WaitFor(() => Pages() == 0, 15), "page windows left open");
    }

    [Fact]
    public void ExitIsRefusedWhileServerDoesNotAnswer()
    {
        Launch();
        // SIGSTOP freezes the node server, so requests to it get no answer until SIGCONT.
        string node = Run("pgrep", "-P " + launcher.Id + " -x node")[0];
        Run("kill", "-STOP " + node);
        ChooseExit();
        Assert.True(WaitFor(() => Box() != "", 20), "no warning box");
        Assert.False(launcher.HasExited);
        // After the server resumes and the box is dismissed, a second exit must succeed.
        Run("kill", "-CONT " + node);
        PressOK();
        ChooseExit();
        Assert.True(launcher.WaitForExit(15000), "the launcher did not end once the server answered");
    }

    [Fact]
    public void StartupProblemsShowWarningAndLeaveNothingRunning()
    {
        // One folder holds Launcher.exe alone; the other is the full build without
        // runtime/chromium.
        string alone = Directory.CreateTempSubdirectory().FullName, noChromium = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Built, "Launcher.exe"), Path.Combine(alone, "Launcher.exe"));
        Run("cp", "-a " + Built + "/. " + noChromium);
        Directory.Delete(Path.Combine(noChromium, "runtime", "chromium"), true);
        // Holding this port stops the server from binding it in the case that uses the full build.
        var port = new TcpListener(IPAddress.Loopback, 4319);
        foreach (var (folder, holdPort) in new[] { (alone, false), (Built, true), (noChromium, false) })
        {
            if (holdPort) port.Start();
            Launch(folder);
            Assert.True(WaitFor(() => Box() != ""), "no warning box from " + folder);
            // Read before OK, so the test can check afterwards that every one of these has ended.
            var started = Children();
            children.AddRange(started);
            PressOK();
            Assert.True(launcher.WaitForExit(10000), "the launcher did not end after OK, from " + folder);
            Assert.False(Health());
            Assert.DoesNotContain(started, Alive);
            Assert.Equal(0, Pages());
            port.Stop();
        }
        Directory.Delete(alone, true); Directory.Delete(noChromium, true);
    }
}
