/*
 * Checks the update path end to end in one process: a local server on 38291 takes the page's
 * update request, and a download-server process from the stubs folder publishes the installer
 * feed. UpdateFrom starts the feed server, points the process at it, presses update and polls
 * status until the phase leaves downloading and verifying. The test first expects an undersized
 * installer to end in an error. It then expects a compiled and padded installer to reach
 * installing, be saved byte for byte into the local Updates folder and lead to an exit request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UpdateTests
{
    // Serves the installer with the download stand-in, presses the page's update and answers the status it ends in.
    private static string UpdateFrom(string installer, int port)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(LauncherStartTests.stubs, "download-server"), installer + " " + port);
        start.UseShellExecute = false;
        using (Process feed = Process.Start(start))
        {
            try
            {
                string url = "http://127.0.0.1:" + port + "/shore/downloads/valgard-windows-feed.json";
                LocalServerTests.WaitFor(url);
                // This is set in the test process, which also hosts the server on 38291, before
                // update is pressed; each call to UpdateFrom replaces the previous feed address.
                Environment.SetEnvironmentVariable("VALGARD_FEED_URL", url);
                int status;
                string json = LocalServerTests.Send("POST", "http://127.0.0.1:38291/desktop/update", "", out status);
                // Any phase other than downloading or verifying ends the loop, so both error and
                // installing return here; the loop has no time limit.
                while (json.Contains("\"phase\":\"downloading\"") || json.Contains("\"phase\":\"verifying\""))
                {
                    Thread.Sleep(100);
                    json = LocalServerTests.Send("GET", "http://127.0.0.1:38291/desktop/status", null, out status);
                }
                return json;
            }
            finally { feed.Kill(); }
        }
    }

    [Fact]
    public void DownloadsChecksAndStartsTheInstaller()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string small = Path.Combine(folder, "Valgard-Setup-v1.0.exe"), good = Path.Combine(folder, "Valgard-Setup-v2.0.exe");
        // 99999 zero bytes, one under 100000, which the test expects to be rejected with an
        // installer details error.
        File.WriteAllBytes(small, new byte[99999]);
        using (Process mcs = Process.Start("mcs", "-out:" + good + " " + Path.Combine(LauncherStartTests.stubs, "valgard-setup.cs"))) mcs.WaitForExit();
        // SetLength extends the compiled program with zero bytes to exactly 150000.
        using (FileStream file = File.OpenWrite(good)) file.SetLength(150000);
        using (ValgardLocalServer server = new ValgardLocalServer(AppDomain.CurrentDomain.BaseDirectory, 38291))
        {
            server.Start();
            // Each run gets its own feed port, so the second feed server does not need the port
            // the first one held before it was killed.
            string failed = UpdateFrom(small, 38292);
            Assert.Contains("\"phase\":\"error\"", failed);
            Assert.Contains("Некорректные сведения об установщике.", failed);
            Assert.Contains("\"phase\":\"installing\"", UpdateFrom(good, 38293));
        }
        // The good installer is expected to have been saved here, and the file must equal the
        // padded one byte for byte.
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValgardDesktop", "Updates", "Valgard-Setup-v2.0.exe");
        Assert.Equal(File.ReadAllBytes(good), File.ReadAllBytes(installed));
        // Waits at most 50 times 100 ms, about five seconds, for the exit request after the
        // installing phase.
        for (int tries = 0; !DesktopServices.ExitRequested && tries < 50; tries++) Thread.Sleep(100);
        Assert.True(DesktopServices.ExitRequested);
        Directory.Delete(folder, true);
    }
}
