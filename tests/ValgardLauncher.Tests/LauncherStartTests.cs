/*
 * Starts the launcher the way a user would and checks three outcomes. A relay-only run on port
 * 40110 serves the game page and reports a ready status. A run asked for port 80 exits with code 0
 * within 20 seconds. A launcher copied alone into an empty temporary folder writes a missing-game
 * error to its log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherStartTests
{
    /// <summary>
    /// Resolves to five directories above the test output folder, where the stubs folder with
    /// start, download-server and lib is expected.
    /// </summary>
    internal static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

    private static Process Run(string file, string arguments, string dataHome)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments);
        start.UseShellExecute = false;
        // The child gets stubs/lib as its native library path. When a data home is given it also
        // gets XDG_DATA_HOME, which under Mono sets the local application data folder, so the
        // launcher's files land inside the given folder.
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(stubs, "lib");
        if (dataHome != null) start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(start);
    }

    [Fact]
    public void StartsAsAUserStartsIt()
    {
        int status;
        using (Process relay = Run(Path.Combine(stubs, "start"), "--qa --qa-port=40110 --relay-only", null))
        {
            try
            {
                Assert.Contains("<title>Вальгрейм</title>", LocalServerTests.WaitFor("http://127.0.0.1:40110/"));
                Assert.Contains("\"phase\":\"ready\"", LocalServerTests.Send("GET", "http://127.0.0.1:40110/desktop/status", null, out status));
            }
            finally { relay.Kill(); }
        }
        using (Process outOfRange = Run(Path.Combine(stubs, "start"), "--qa --qa-port=80 --relay-only", null))
        {
            Assert.True(outOfRange.WaitForExit(20000));
            Assert.Equal(0, outOfRange.ExitCode);
        }
        string lonely = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(lonely);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValgardLauncher.exe"), Path.Combine(lonely, "ValgardLauncher.exe"));
        string log = Path.Combine(lonely, "ValgardDesktop", "last-error.txt");
        // Passing lonely as the data home puts last-error.txt under lonely/ValgardDesktop, the
        // path polled below.
        using (Process missing = Run("mono", Path.Combine(lonely, "ValgardLauncher.exe"), lonely))
        {
            // Polls at most 300 times, 100 ms apart, about 30 seconds; if the log never appears,
            // reading it below throws and the test fails.
            for (int tries = 0; !File.Exists(log) && tries < 300; tries++) Thread.Sleep(100);
            missing.Kill();
        }
        Assert.Contains("Не найден файл игры", File.ReadAllText(log));
        Directory.Delete(lonely, true);
    }
}
