/*
 * Starts a local Node.js web service bundled beside the executable and opens it in the browser.
 * Main checks that the bundle's files exist and reads the build id from build-info.json. It then
 * stops any service in the port range whose /api/health reply carries a known service name but a
 * different build or folder, and picks a port. If that port isn't already serving the expected
 * build, Main starts node.exe with server.mjs and polls until health matches. Health checks are
 * plain substring searches on the JSON body, so fields must appear in compact form such as
 * "buildId":"x" with no spaces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

public static class QuataliaLocalQuoteTool
{
    /// <summary>
    /// Inclusive range of 31 ports that is scanned both for stale services and for a free port.
    /// </summary>
    const int StartPort = 5328;
    const int EndPort = 5358;

    [STAThread]
    public static void Main()
    {
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string node = Path.Combine(root, "runtime", "node.exe");
            string server = Path.Combine(root, "server.mjs");
            ValidateLocalBundle(root, node, server);
            // Empty when the file or key is missing, which makes the health check skip the build
            // comparison.
            string buildId = ReadBuildId(root);
            string appRoot = NormalizePath(root);
            // Runs before FindPort so that ports held by services with another build or folder are
            // freed and can be chosen.
            StopStaleQuataliaServices(buildId, appRoot, root);
            int port = FindPort(buildId, appRoot);
            // The tick count makes each launch URL distinct, and the build id is escaped because
            // it comes from a file.
            string url = "http://127.0.0.1:" + port + "/?build=" + Uri.EscapeDataString(buildId) + "&t=" + DateTime.UtcNow.Ticks;

            // A port returned by FindPort either already serves this build from this folder or was
            // free to bind, so a server is started only in the second case.
            if (!IsExpectedHealthy(port, buildId, appRoot))
            {
                StartServer(node, server, root, port);
                WaitHealthy(port, buildId, appRoot);
            }

            ProcessStartInfo psi = new ProcessStartInfo(url);
            psi.UseShellExecute = true;
            // Mono finds xdg-open for a URL but never runs it, so on Unix it is started directly.
            if (Environment.OSVersion.Platform == PlatformID.Unix) psi = new ProcessStartInfo("xdg-open", url) { UseShellExecute = false };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // Any failure in the launch sequence, including a service that never becomes healthy,
            // ends in this dialog rather than an unhandled crash.
            MessageBox.Show(ex.Message, "JalteTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the lowest port that either already serves the expected build or can be bound now; a
    /// reused healthy server wins over a free lower port only if it comes first in order.
    /// </summary>
    static int FindPort(string buildId, string appRoot)
    {
        for (int port = StartPort; port <= EndPort; port++)
        {
            if (IsExpectedHealthy(port, buildId, appRoot)) return port;
            if (CanBind(port)) return port;
        }
        throw new Exception("No available local port between " + StartPort + " and " + EndPort + ".");
    }

    static void StopStaleQuataliaServices(string buildId, string appRoot, string appDir)
    {
        for (int port = StartPort; port <= EndPort; port++)
        {
            // A short 350 ms timeout keeps the scan of all 31 ports brief when most are closed.
            string body = TryGetHealthBody(port, 350);
            if (string.IsNullOrEmpty(body)) continue;
            if (!IsQuataliaServiceHealth(body)) continue;
            // Services of a known name but another build or folder fall through to be killed; the
            // current build's own service is kept.
            if (IsExpectedHealthBody(body, buildId, appRoot)) continue;
            int pid = FindListeningPid(port);
            // Zero means netstat found no listener, and the launcher never kills itself.
            if (pid <= 0 || pid == Process.GetCurrentProcess().Id) continue;
            try
            {
                Process old = Process.GetProcessById(pid);
                string processName = "";
                try { processName = old.ProcessName; } catch { }
                LogLauncher(appDir, "stop-stale-service", "port=" + port + " pid=" + pid + " process=" + processName + " health=" + Compact(body));
                old.Kill();
                // Waiting up to 3 s lets the port be released before FindPort tries to bind it.
                try { old.WaitForExit(3000); } catch { }
            }
            catch (Exception ex)
            {
                LogLauncher(appDir, "stop-stale-service-failed", "port=" + port + " pid=" + pid + " error=" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Accepts either service name, whereas IsExpectedHealthBody accepts only the first, so a
    /// service reporting the second name is always treated as stale.
    /// </summary>
    static bool IsQuataliaServiceHealth(string body)
    {
        return body.IndexOf("\"service\":\"jaltetro\"", StringComparison.OrdinalIgnoreCase) >= 0
            || body.IndexOf("\"service\":\"quatalia-local-quote-tool\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool IsExpectedHealthBody(string body, string buildId, string appRoot)
    {
        if (body.IndexOf("\"service\":\"jaltetro\"", StringComparison.OrdinalIgnoreCase) < 0) return false;
        // For buildId "b7" the body must contain "buildId":"b7"; an empty buildId skips this
        // check.
        if (!string.IsNullOrEmpty(buildId) && body.IndexOf("\"buildId\":\"" + buildId + "\"", StringComparison.OrdinalIgnoreCase) < 0) return false;
        if (!string.IsNullOrEmpty(appRoot))
        {
            // The folder is escaped as JSON writes it, e.g. C:\App becomes "appRoot":"C:\\App" in
            // the needle.
            string rootNeedle = "\"appRoot\":\"" + JsonEscape(appRoot) + "\"";
            return body.IndexOf(rootNeedle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return true;
    }

    /// <summary>
    /// Returns the body only for a 200 reply; timeouts, refused connections and other statuses all
    /// yield an empty string, which every caller treats as no service.
    /// </summary>
    static string TryGetHealthBody(int port, int timeoutMs)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
            req.Timeout = timeoutMs;
            req.Method = "GET";
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            {
                if (res.StatusCode != HttpStatusCode.OK) return "";
                using (Stream stream = res.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
        catch
        {
            return "";
        }
    }

    static int FindListeningPid(int port)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "netstat.exe";
            psi.Arguments = "-ano";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            using (Process proc = Process.Start(psi))
            {
                if (proc == null) return 0;
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(3000);
                string suffix = ":" + port;
                foreach (string rawLine in output.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    if (line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string[] parts = line.Split(new char[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                    // Fewer than five fields cannot hold protocol, both addresses, state and PID,
                    // so such lines are skipped.
                    if (parts.Length < 5) continue;
                    string local = parts[1];
                    if (!local.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                    int pid;
                    if (int.TryParse(parts[parts.Length - 1], out pid)) return pid;
                }
            }
        }
        catch
        {
        }
        return 0;
    }

    static string ReadBuildId(string appDir)
    {
        try
        {
            string file = Path.Combine(appDir, "build-info.json");
            if (!File.Exists(file)) return "";
            string text = File.ReadAllText(file, System.Text.Encoding.UTF8);
            string key = "\"buildId\"";
            // A minimal scan instead of a JSON parser: it takes the text between the first two
            // quotes after the colon following "buildId", so { "buildId": "b7" } yields b7.
            int keyIndex = text.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0) return "";
            int colon = text.IndexOf(':', keyIndex);
            int start = text.IndexOf('"', colon + 1);
            int end = text.IndexOf('"', start + 1);
            if (colon < 0 || start < 0 || end < 0) return "";
            return text.Substring(start + 1, end - start - 1);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Checks files and directories alike; the first missing item shows a dialog and exits with
    /// code 1, so Main never goes on with a partial bundle.
    /// </summary>
    static void ValidateLocalBundle(string appDir, string node, string server)
    {
        string[] required = new string[]
        {
            node,
            server,
            Path.Combine(appDir, "build-info.json"),
            Path.Combine(appDir, "public", "index.html"),
            Path.Combine(appDir, "src", "excel.mjs"),
            Path.Combine(appDir, "src", "store.mjs"),
            Path.Combine(appDir, "node_modules", "busboy"),
            Path.Combine(appDir, "node_modules", "exceljs"),
            Path.Combine(appDir, "node_modules", "better-sqlite3"),
            Path.Combine(appDir, "node_modules", "officecrypto-tool")
        };
        foreach (string item in required)
        {
            if (!File.Exists(item) && !Directory.Exists(item))
            {
                MessageBox.Show(
                    "The package is incomplete or not extracted.\r\n\r\nMissing: " + item + "\r\n\r\nPlease unzip the full jaltetro folder and run JalteTro.exe inside that folder.",
                    "JalteTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                Environment.Exit(1);
            }
        }
    }

    /// <summary>
    /// Probes a port by briefly listening on loopback and releasing it at once; the port can still
    /// be taken by another process before the server binds it.
    /// </summary>
    static bool CanBind(int port)
    {
        TcpListener listener = null;
        try
        {
            listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
            listener.Start();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { if (listener != null) listener.Stop(); } catch { }
        }
    }

    static void StartServer(string node, string server, string appDir, int port)
    {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = node;
        // The server path is quoted so that folders with spaces pass as one argument.
        psi.Arguments = "\"" + server + "\" --port=" + port;
        psi.WorkingDirectory = appDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // Nothing reads the service's output, and a full or closed pipe would stall or end it.
        psi.RedirectStandardOutput = false;
        psi.RedirectStandardError = false;
        // The port goes to the server both as --port and as PORT, and its data folder is data
        // under the app folder, the same folder LogLauncher writes to.
        psi.EnvironmentVariables["PORT"] = port.ToString();
        psi.EnvironmentVariables["QUATALIA_APP_ROOT"] = appDir;
        psi.EnvironmentVariables["QUATALIA_LOCAL_QUOTE_HOME"] = Path.Combine(appDir, "data");
        psi.EnvironmentVariables["NODE_PATH"] = Path.Combine(appDir, "node_modules");
        string old = psi.EnvironmentVariables["PATH"] ?? "";
        // Puts the bundled runtime folder first on PATH, joined with the Windows separator, so it
        // is found before any installed Node.
        psi.EnvironmentVariables["PATH"] = Path.Combine(appDir, "runtime") + ";" + old;
        Process p = Process.Start(psi);
        if (p == null) throw new Exception("Cannot start local service.");
    }

    static void WaitHealthy(int port, string buildId, string appRoot)
    {
        // Polls 40 times with 250 ms sleeps plus up to 500 ms per request, about 10 to 30 s before
        // giving up.
        for (int i = 0; i < 40; i++)
        {
            if (IsExpectedHealthy(port, buildId, appRoot)) return;
            Thread.Sleep(250);
        }
        throw new Exception("Local service did not start. Please check whether security software blocked runtime/node.exe.");
    }

    static bool IsExpectedHealthy(int port, string buildId, string appRoot)
    {
        return IsExpectedHealthBody(TryGetHealthBody(port, 500), buildId, appRoot);
    }

    static string NormalizePath(string path)
    {
        // Trailing slashes are removed so the folder matches the appRoot the service reports, e.g.
        // C:\App\ becomes C:\App.
        return Path.GetFullPath(path).TrimEnd('\\', '/');
    }

    static string JsonEscape(string value)
    {
        return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    static string Compact(string value)
    {
        value = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        // Log details are flattened to one line and cut to 500 characters so each entry stays one
        // tab-separated line.
        return value.Length > 500 ? value.Substring(0, 500) : value;
    }

    /// <summary>
    /// Appends timestamp, action and detail as a tab-separated line to data/launcher.log; any error
    /// is ignored so logging never stops the launch.
    /// </summary>
    static void LogLauncher(string appDir, string action, string detail)
    {
        try
        {
            string data = Path.Combine(appDir, "data");
            Directory.CreateDirectory(data);
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + action + "\t" + detail + Environment.NewLine;
            File.AppendAllText(Path.Combine(data, "launcher.log"), line, System.Text.Encoding.UTF8);
        }
        catch
        {
        }
    }
}
