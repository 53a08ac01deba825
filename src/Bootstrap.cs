/*
 * A Windows Forms window fetches a JSON release manifest and checks its fields. It then downloads
 * the named installer into a fresh temporary folder while showing progress, checks the file's
 * length and SHA-256 against the manifest, and starts it. Run drives the whole sequence, first
 * when the form is shown and again from Retry. The working flag is shared between Run and the
 * closing handler. Any exception lands in the catch, which shows its message and reveals Retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
class Bootstrap : Form
{
    static readonly string Origin = Environment.GetEnvironmentVariable("CALCIUM_SETUP_ORIGIN") ?? "https://downloads.example";
    Label label; ProgressBar bar; Button retry; bool working;
    Bootstrap()
    {
        Text = "Calcium AI Setup"; ClientSize = new Size(480, 210); BackColor = Color.FromArgb(11,23,40); ForeColor = Color.FromArgb(224,244,255); Font = new Font("Segoe UI", 11); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        try { Icon = new Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("calcium.ico")); } catch { }
        var title = new Label { Text = "Calcium AI", Font = new Font("Segoe UI", 25) }; title.SetBounds(26, 22, 420, 50); label = new Label(); label.SetBounds(28, 82, 420, 60); bar = new ProgressBar(); bar.SetBounds(28, 150, 420, 10); retry = new Button { Text = "Retry" }; retry.SetBounds(340, 173, 108, 28); retry.Visible = false; retry.Click += async (_,__) => await Run(); Controls.AddRange(new Control[]{ title, label, bar, retry });
        Shown += async (_, __) => await Run();
        // Closing is refused while working is set, so the window stays open until Run either
        // launches the installer or fails.
        FormClosing += (s, e) => { if(working) e.Cancel = true; };
    }
    async Task Run()
    {
        working = true; retry.Visible = false; label.Text = "Finding the latest Calcium AI release…"; bar.Style = ProgressBarStyle.Marquee;
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Each attempt gets its own GUID-named folder, so a retry never reuses an earlier
            // partial file.
            string tempDirectory = Path.Combine(Path.GetTempPath(), "CalciumAI-Setup", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDirectory);
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                var json = new JavaScriptSerializer();
                var manifest = json.DeserializeObject(await web.DownloadStringTaskAsync(Origin + "/manifest.json")) as Dictionary<string, object>;
                // A missing key throws here and ends in the catch like any other failure.
                string version = Convert.ToString(manifest["version"]), name = Convert.ToString(manifest["name"]), expectedHash = Convert.ToString(manifest["sha256"]);
                long size = Convert.ToInt64(manifest["size"]);
                // For version 2.1.0 the name must end in -2.1.0.exe. The hash must be 64 lowercase
                // hex digits, and the size must fall between 100,000 and 400,000,000 bytes.
                bool validRelease = Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") && name == "Calcium-AI-Setup-" + version + ".exe" && Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$") && size >= 100000 && size <= 400000000;
                if (!validRelease) throw new Exception("Invalid release information.");
                string path = Path.Combine(tempDirectory, name);
                // The percentage is clamped to the bar's 0–100 range before it is assigned.
                label.Text = "Downloading Calcium AI " + version + "…\nThe latest app will install next."; bar.Style = ProgressBarStyle.Blocks; web.DownloadProgressChanged += (_, e) => { bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); };
                await web.DownloadFileTaskAsync(Origin + "/" + name, path);
                label.Text = "Verifying the download…"; if (new FileInfo(path).Length != size) throw new Exception("Download size mismatch. Please retry.");
                // BitConverter yields upper-case pairs joined by dashes. Removing the dashes and
                // lowering the case makes the result comparable with the manifest hash.
                using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) { string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); if (actual != expectedHash) throw new Exception("Download integrity check failed. Please retry."); }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                // working is cleared first, because otherwise the closing handler would cancel
                // this Close.
                working = false; Close();
            }
        }
        catch (Exception ex) { working = false; bar.Style = ProgressBarStyle.Blocks; label.Text = "Setup could not finish: " + ex.Message; retry.Visible = true; }
    }
    [STAThread] static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Bootstrap());
    }
}
