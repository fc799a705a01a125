/*
 * Starts the desktop game by serving the install folder through a local server and opening it in a
 * chromeless Microsoft Edge app window, and downloads, checks and launches a newer Windows
 * installer on request. Main allows one instance per mutex name, starts the server, launches Edge,
 * and polls until the browser exits, the server stops or DesktopServices.ExitRequested is set.
 * DesktopServices holds update progress behind a single lock, so JsonStatus can read what the
 * download thread writes through Progress. When a download succeeds, the thread sets
 * ExitRequested, which ends Main's loop, stops the server and closes the game window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class ValgardLauncher
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [STAThread]
    private static void Main(string[] arguments)
    {
        Application.EnableVisualStyles();
        SetCurrentProcessExplicitAppUserModelID("Valgreim.Desktop");
        bool firstInstance;
        // QA mode moves the default port away from the normal one so a test build can run beside a
        // regular install.
        bool qa = Array.IndexOf(arguments, "--qa") >= 0;
        int serverPort = qa ? 38278 : 37731;
        if (qa)
        {
            foreach (string argument in arguments)
            {
                if (argument.StartsWith("--qa-port=", StringComparison.Ordinal))
                {
                    // Substring(10) skips the ten characters of "--qa-port=". The upper bound is
                    // 65534 because QA mode also opens a debugging port at serverPort + 1:
                    // --qa-port=40000 gives server 40000 and debugging 40001. A malformed or
                    // out-of-range value exits silently before any mutex or window exists.
                    if (!int.TryParse(argument.Substring(10), out serverPort) || serverPort < 1024 || serverPort > 65534) return;
                }
            }
        }
        // The QA mutex name includes the port, so QA instances on different ports can run
        // together, while normal launches share one name and only one runs. "Local\\" limits the
        // name to the current session.
        using (Mutex mutex = new Mutex(true, qa ? "Local\\ValgardDesktopQA" + serverPort : "Local\\ValgardDesktop", out firstInstance))
        {
        // Returning here skips the try/finally below, so ReleaseMutex runs only when this process
        // created the mutex and owns it.
        if (!firstInstance)
        {
            MessageBox.Show("Вальгрейм уже открыт. Перейдите в окно игры на панели задач.", "Вальгрейм", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(Path.Combine(root, "Valgard.assets"))) throw new FileNotFoundException("Не найден файл игры. Запустите установщик Вальгрейма ещё раз.");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;
            int workerThreads, completionPortThreads; ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
            // Each value is only raised to at least 32, never lowered. The pool can then start
            // that many threads at once, without the gradual injection it uses past its minimum.
            ThreadPool.SetMinThreads(Math.Max(32, workerThreads), Math.Max(32, completionPortThreads));
            string browser = FindBrowser();
            if (browser == null) throw new InvalidOperationException("Для окна игры нужен Microsoft Edge. Установите его с microsoft.com/edge и откройте Вальгрейм ещё раз.");
            // QA keeps its Edge profile inside the install folder, and normal runs keep it under
            // local app data. Each profile stays apart from the user's everyday Edge data.
            string profile = qa
                ? Path.Combine(root, "qa-profile")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValgardDesktop", "EdgeProfile");
            Directory.CreateDirectory(profile);
            using (ValgardLocalServer server = new ValgardLocalServer(root, serverPort))
            using (Icon shortcutIcon = new Icon(Path.Combine(root, "Valgreim.ico"), 64, 64))
            {
                server.Start();
                // With --relay-only in QA mode the server runs with no browser, and the process
                // lives until the server stops.
                if (qa && Array.IndexOf(arguments, "--relay-only") >= 0)
                {
                    while (server.Running) Thread.Sleep(100);
                    return;
                }
                ProcessStartInfo start = new ProcessStartInfo(browser);
                start.Arguments = "--user-data-dir=\"" + profile + "\" --app=http://127.0.0.1:" + serverPort + "/ --window-size=1060,980 --no-first-run --no-default-browser-check --disable-background-mode";
                if (qa) start.Arguments += " --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + (serverPort + 1);
                start.WorkingDirectory = root;
                start.UseShellExecute = false;
                using (Process browserProcess = Process.Start(start))
                {
                    IntPtr windowWithIcon = IntPtr.Zero;
                    // The loop also exits when the browser process ends, for example when the user
                    // closes the window.
                    while (server.Running && !DesktopServices.ExitRequested)
                    {
                        browserProcess.Refresh();
                        if (browserProcess.HasExited) break;
                        // Edge may create its main window late or replace it, so the icon is set
                        // again each time the handle changes to a new non-zero value.
                        if (browserProcess.MainWindowHandle != IntPtr.Zero && windowWithIcon != browserProcess.MainWindowHandle)
                        {
                            windowWithIcon = browserProcess.MainWindowHandle;
                            SendMessage(windowWithIcon, 0x0080, IntPtr.Zero, shortcutIcon.Handle); // WM_SETICON, ICON_SMALL
                            SendMessage(windowWithIcon, 0x0080, new IntPtr(1), shortcutIcon.Handle); // WM_SETICON, ICON_BIG
                        }
                        Thread.Sleep(200);
                    }
                    server.Stop();
                    // Refresh updates the cached exit state before it is checked. CloseMainWindow
                    // asks the window to close and does not kill the process.
                    browserProcess.Refresh();
                    if (!browserProcess.HasExited) browserProcess.CloseMainWindow();
                }
            }
        }
        catch (Exception error)
        {
            // The log write is wrapped in its own try so that a failure to write it cannot stop
            // the error message box from showing.
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValgardDesktop");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "last-error.txt"), error.ToString());
            }
            catch { }
            MessageBox.Show(error.Message, "Вальгрейм", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Checks the 32-bit Program Files, 64-bit Program Files and per-user Edge locations in that
    /// order and returns the first path that exists, or null when none does.
    /// </summary>
    private static string FindBrowser()
    {
        string[] candidates = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
        };
        foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;
        return null;
    }
}

internal static class DesktopServices
{
    internal const string FeedUrl = "https://downloads.example/shore/downloads/valgard-windows-feed.json";
    /// <summary>
    /// Guards phase, percent, received, total, message and failure, which the download thread
    /// writes and JsonStatus reads.
    /// </summary>
    private static readonly object gate = new object();
    private static string phase = "ready";
    private static int percent;
    private static long received;
    private static long total;
    private static string message = "";
    private static string failure = "";
    internal static volatile bool ExitRequested;

    /// <summary>
    /// Expects a JSON object with a string "url". Values that are missing, not strings, longer than
    /// 4096 characters, not absolute, or not https or mailto are rejected before anything reaches
    /// the shell.
    /// </summary>
    internal static void OpenExternal(string body)
    {
        System.Collections.Generic.Dictionary<string, object> request = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
        string raw = request.ContainsKey("url") ? request["url"] as string : null;
        Uri destination;
        if (raw == null || raw.Length > 4096 || !Uri.TryCreate(raw, UriKind.Absolute, out destination) || (destination.Scheme != Uri.UriSchemeHttps && destination.Scheme != Uri.UriSchemeMailto)) throw new InvalidDataException("Не удалось открыть ссылку.");
        ProcessStartInfo start = new ProcessStartInfo(destination.AbsoluteUri);
        start.UseShellExecute = true;
        Process.Start(start);
    }

    internal static string JsonStatus()
    {
        lock (gate)
        {
            // The error text is sent only as the true/false flag "failure". The text itself
            // reaches the client through "message", which is set to the same text in the error
            // phase.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {
                phase, percent, received, total, message, failure = failure.Length > 0
            });
        }
    }

    private static void Progress(string next, string text, long bytes, long size)
    {
        lock (gate)
        {
            phase = next;
            message = text;
            received = bytes;
            total = size;
            // Percent is 0 when the size is unknown and is capped at 100. For example, 50,000,000
            // of 200,000,000 bytes gives 25.
            percent = size > 0 ? (int)Math.Min(100, bytes * 100 / size) : 0;
        }
    }

    internal static void StartUpdate()
    {
        lock (gate)
        {
            // Prevents a second download while one is running. "ready" and "error" allow a new
            // start.
            if (phase == "downloading" || phase == "verifying" || phase == "installing") return;
            phase = "downloading"; failure = ""; message = "Получаем установщик для Windows…"; percent = 0; received = 0; total = 0;
        }
        // The thread is started outside the lock so that status reads are not blocked. As a
        // background thread, it will not keep the process alive.
        Thread thread = new Thread(DownloadInstaller);
        thread.IsBackground = true; thread.Name = "Valgreim Windows update"; thread.Start();
    }

    private static void DownloadInstaller()
    {
        string partial = null;
        // The VALGARD_FEED_URL environment variable, when set, replaces the built-in feed address.
        string feedUrl = Environment.GetEnvironmentVariable("VALGARD_FEED_URL") ?? FeedUrl;
        try
        {
            System.Collections.Generic.Dictionary<string, object> feed;
            using (WebClient client = new WebClient())
            {
                client.Proxy = null;
                client.Encoding = System.Text.Encoding.UTF8;
                feed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(client.DownloadString(feedUrl));
            }
            // The feed must have the shape downloads.windows.{file, sha256, size}. A missing key
            // or wrong type throws here and ends in the error phase.
            System.Collections.Generic.Dictionary<string, object> downloads = (System.Collections.Generic.Dictionary<string, object>)feed["downloads"];
            System.Collections.Generic.Dictionary<string, object> release = (System.Collections.Generic.Dictionary<string, object>)downloads["windows"];
            string fileName = (string)release["file"];
            string expectedHash = ((string)release["sha256"]).ToLowerInvariant();
            long expectedLength = Convert.ToInt64(release["size"], System.Globalization.CultureInfo.InvariantCulture);
            // The file name is limited to the Valgard-Setup-v<digits and dots>.exe pattern, which
            // keeps path separators out of the later Path.Combine. The hash must be 64 lowercase
            // hex digits, and the size between 100,000 bytes and 512 MiB.
            if (!System.Text.RegularExpressions.Regex.IsMatch(fileName, "\\AValgard-Setup-v[0-9.]+\\.exe\\z") || !System.Text.RegularExpressions.Regex.IsMatch(expectedHash, "\\A[a-f0-9]{64}\\z") || expectedLength < 100000L || expectedLength > 512L * 1024L * 1024L) throw new InvalidDataException("Некорректные сведения об установщике.");
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValgardDesktop", "Updates");
            Directory.CreateDirectory(root);
            // A random name with FileMode.CreateNew means the download never writes into an
            // existing file. The finally block deletes it unless it was moved into place.
            partial = Path.Combine(root, Guid.NewGuid().ToString("N") + ".part");
            // A relative file name replaces the last path segment of the feed URL, so the
            // installer comes from the same folder as the feed.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(feedUrl), fileName));
            request.Proxy = null; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            using (WebResponse response = request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[128 * 1024]; long count = 0; int took;
                while ((took = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    count += took;
                    // Stopping as soon as the count passes the declared size keeps an oversized
                    // response from filling the disk. A shorter response is caught after the loop.
                    if (count > expectedLength) throw new InvalidDataException("Размер установщика отличается от ожидаемого.");
                    target.Write(buffer, 0, took);
                    Progress("downloading", "Загружаем установщик для Windows…", count, expectedLength);
                }
                if (count != expectedLength) throw new EndOfStreamException("Установщик загрузился не полностью. Повторите попытку.");
            }
            Progress("verifying", "Проверяем установщик…", expectedLength, expectedLength);
            string actualHash;
            // The hash is made into lowercase hex with no dashes so that it matches the format the
            // feed value was checked against.
            using (FileStream file = File.OpenRead(partial)) using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) actualHash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            if (actualHash != expectedHash) throw new InvalidDataException("Проверка установщика не пройдена. Повторите загрузку.");
            string installerPath = Path.Combine(root, fileName);
            if (File.Exists(installerPath)) File.Delete(installerPath);
            File.Move(partial, installerPath);
            // Clearing partial tells the finally block that the file is now the installer and must
            // not be deleted.
            partial = null;
            ProcessStartInfo install = new ProcessStartInfo(installerPath);
            install.UseShellExecute = true;
            Process.Start(install);
            Progress("installing", "Продолжите установку в открывшемся окне Windows.", expectedLength, expectedLength);
            Thread.Sleep(1200);
            // The pause lets the client read the "installing" status before the launcher loop sees
            // the flag and closes the game window.
            ExitRequested = true;
        }
        catch (Exception error)
        {
            lock (gate) { phase = "error"; failure = error.Message; message = failure; }
        }
        finally
        {
            if (partial != null) { try { File.Delete(partial); } catch { } }
        }
    }
}
