// Drives the setup window as Main does, against a release served by stubs/release.sh.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class BootstrapTests : IClassFixture<BootstrapTests.Cleanup>
{
    /// <summary>
    /// Runs once after every test of the class has finished: it kills the release server and
    /// deletes the release folder with all it holds, while Root is left in place.
    /// </summary>
    public class Cleanup : IDisposable { public void Dispose() { Server.Kill(); Directory.Delete(Release, true); } }

    /// <summary>
    /// Invalid is the whole text the window shows when the manifest breaks one of its rules; other
    /// failures share only its first part.
    /// </summary>
    const string Name = "Calcium-AI-Setup-2.1.0.exe", Invalid = "Setup could not finish: Invalid release information.";
    /// <summary>
    /// Release is a new temporary folder for each run. Root is a fixed folder, and the tests tell
    /// this run's downloads apart by comparing its subfolders before and after a window runs.
    /// </summary>
    static readonly string Release = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Root = Path.Combine(Path.GetTempPath(), "CalciumAI-Setup");
    /// <summary>
    /// Good is the manifest as first served, and tests republish it to restore the release. Other
    /// is a well-formed digest that the tests use where the downloaded bytes must not match.
    /// </summary>
    static readonly string Good, Other = new string('0', 64);
    static readonly Process Server;
    /// <summary>
    /// The true argument makes a missing Bootstrap type throw when the class loads, so no test runs
    /// without it.
    /// </summary>
    static readonly Type Bootstrap = Type.GetType("Bootstrap, Bootstrap", true);
    // Windows Forms under Mono serves one thread: every window of the tests runs on this one.
    static readonly BlockingCollection<Action> Ui = new BlockingCollection<Action>();

    static BootstrapTests()
    {
        // Binding port 0 lets the system choose a free port. It is freed at once so the script can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        string origin = "http://127.0.0.1:" + port;
        // Actions run one after another in queue order, so successive tests' windows never
        // overlap. The background thread doesn't hold the process open.
        var ui = new Thread(() => { foreach (var run in Ui.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
        // Set once, before any test can queue a window, so every window sees the same origin.
        Environment.SetEnvironmentVariable("CALCIUM_SETUP_ORIGIN", origin);
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/release.sh");
        // Arguments are the release folder, the version and the port; the paths are quoted in case
        // they hold spaces.
        Server = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{Release}\" 2.1.0 {port}") { UseShellExecute = false });
        string good = null;
        // A WebException means the server isn't answering yet, so polling goes on. Any other
        // exception escapes and fails the class setup.
        Wait(() => { try { good = new WebClient().DownloadString(origin + "/manifest.json"); return true; } catch (WebException) { return false; } });
        Good = good;
    }

    static void Wait(Func<bool> done)
    {
        // Checks done every 100 ms and fails with "timed out" after 60 seconds instead of waiting
        // for ever.
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(100)) Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
    }

    static void Publish(string manifest) => File.WriteAllText(Path.Combine(Release, "manifest.json"), manifest);

    /// <summary>
    /// Keys are added by hand with no escaping, and a null sha256 drops that key. For example,
    /// ("2.1", "x", null, 5) gives {"version":"2.1","name":"x","size":5}.
    /// </summary>
    static string Manifest(string version, string name, string sha256, long size) =>
        $"{{\"version\":\"{version}\",\"name\":\"{name}\",\"size\":{size}" + (sha256 == null ? "}" : $",\"sha256\":\"{sha256}\"}}");

    static string[] Folders() => Directory.Exists(Root) ? Directory.GetDirectories(Root) : new string[0];

    // Waits for a folder added since before to hold the started installer stand-in, and returns it.
    static string Started(string[] before)
    {
        string folder = null;
        // Folders still lacking started.txt keep the wait going. Two new folders that both hold it
        // make SingleOrDefault throw.
        Wait(() => (folder = Folders().Except(before).SingleOrDefault(f => File.Exists(Path.Combine(f, "started.txt")))) != null);
        return folder;
    }

    // Runs the window on the tests' window thread and returns each message shown beside Retry; on each,
    // onFailure runs, or else the window is closed. The window must be gone within a minute.
    static List<string> Show(Action<Button> onFailure = null, EventHandler onShown = null)
    {
        var messages = new List<string>();
        var closed = new ManualResetEventSlim();
        Ui.Add(() =>
        {
            var form = (Form)Activator.CreateInstance(Bootstrap, true);
            // Reads the window's private fields by name, so renaming label or retry breaks every
            // test.
            Func<string, object> field = name => Bootstrap.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            var label = (Label)field("label"); var retry = (Button)field("retry");
            if (onShown != null) form.Shown += onShown;
            var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            // Every 50 ms a visible Retry counts as a failure and its label text is recorded.
            // Unless onFailure is given, the window is then closed.
            timer.Tick += (s, e) => { if (!retry.Visible) return; messages.Add(label.Text); if (onFailure != null) onFailure(retry); else form.Close(); };
            // Run returns only once the form has closed, and only then is closed set.
            Application.Run(form); timer.Dispose(); closed.Set();
        });
        Assert.True(closed.Wait(60000), "the window stayed open");
        return messages;
    }

    [Fact]
    public void GoodReleaseIsDownloadedCheckedAndStarted()
    {
        // before is taken after publishing and before the window runs, so the one new folder is
        // this run's.
        Publish(Good); var before = Folders();
        Assert.Empty(Show());
        // The manifest's sha256 is that of the served file, so the download must be that file.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Release, Name)), File.ReadAllBytes(Path.Combine(Started(before), Name)));
    }

    [Theory]
    [InlineData("2.1", "Calcium-AI-Setup-2.1.exe", 'a', 120000, Invalid)]
    [InlineData("2.1.0", "Calcium-AI-Setup-2.2.0.exe", 'a', 120000, Invalid)]
    [InlineData("2.1.0", Name, 'A', 120000, Invalid)]
    [InlineData("2.1.0", Name, 'a', 99999, Invalid)]
    [InlineData("2.1.0", Name, '\0', 120000, "Setup could not finish: ")]
    public void ManifestRulesRejectTheRelease(string version, string name, char digit, long size, string message)
    {
        // '\0' leaves the sha256 key out, and that case then checks only the common prefix of the
        // message.
        Publish(Manifest(version, name, digit == '\0' ? null : new string(digit, 64), size));
        // Exactly one failure is expected, since the window closes after its first one.
        Assert.StartsWith(message, Assert.Single(Show()));
    }

    [Fact]
    public void DownloadChecksRejectOtherLengthOrBytes()
    {
        // 120001 fails on length. With 120000 the length passes and the bytes fail, so length is
        // checked before the digest.
        Publish(Manifest("2.1.0", Name, Other, 120001));
        Assert.Equal(new[] { "Setup could not finish: Download size mismatch. Please retry." }, Show());
        Publish(Manifest("2.1.0", Name, Other, 120000));
        Assert.Equal(new[] { "Setup could not finish: Download integrity check failed. Please retry." }, Show());
    }

    [Fact]
    public void RetryAfterMendingTheReleaseFinishes()
    {
        Publish(Manifest("2.1.0", Name, Other, 1)); var before = Folders();
        // The invalid manifest fails once, and then Good is published and Retry clicked. The
        // second attempt shows no Retry, so the window has to close by itself.
        Assert.Equal(new[] { Invalid }, Show(retry => { Publish(Good); retry.PerformClick(); }));
        Started(before);
    }

    [Fact]
    public void ClosingIsRefusedWhileWorking()
    {
        Publish(Manifest("2.1", Name, Other, 120000));
        // The Shown handler asks the window to close at once. The run must still reach its single
        // failure.
        Assert.Equal(new[] { Invalid }, Show(onShown: (s, e) => ((Form)s).Close()));
    }
}
