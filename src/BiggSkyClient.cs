using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// BiggSkyClient.exe - client for the resident BiggSkyCLI server.
///
/// The client asks whether a server is already running and, when it is not, starts
/// one ("BiggSkyCLI.exe serve").  It then sends the command over TCP and relays
/// what the server prints, exiting with the command's exit code.
///
/// The handshake (port + token) comes from %LOCALAPPDATA%\BiggSkyCLI\serve.json,
/// written by the server; the server is reached on the loopback address.  Cancelling:
/// Ctrl+C here drops a marker file asking the server's current command to stop.
///
/// Usage: pass any BiggSkyCLI arguments through.
///     BiggSkyClient.exe &lt;BiggSkyCLI arguments&gt;        run a command on the server (auto-started)
///     BiggSkyClient.exe --no-start ...                  never auto-start (just say "not running")
///     BiggSkyClient.exe --cli &lt;path&gt; ...              the BiggSkyCLI.exe to start
///     BiggSkyClient.exe --start-timeout &lt;s&gt; ...        how long to wait for a started server
///     BiggSkyClient.exe --status                        is the server running?
///     BiggSkyClient.exe --cancel                        cancel the running command
///     BiggSkyClient.exe --shutdown                      stop the server
/// </summary>
internal class BiggSkyClient
{
    // %LOCALAPPDATA%\BiggSkyCLI, falling back to the temp dir.
    private static string StateDir()
    {
        string d = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrEmpty(d)) d = Path.GetTempPath();
        return Path.Combine(d, "BiggSkyCLI");
    }
    private static string StateFile()  { return Path.Combine(StateDir(), "serve.json"); }
    private static string CancelFile() { return Path.Combine(StateDir(), "cancel"); }

    private static int Main(string[] argv)
    {
        // UTF-8 without a BOM, so relayed lines are written without a byte-order mark in front.
        Console.OutputEncoding = new UTF8Encoding(false);
        List<string> args = new List<string>();               // forwarded to BiggSkyCLI.exe
        bool noStart = false, statusOnly = false, cancelOnly = false, shutdown = false;
        string cliPath = null;
        int timeout = 300;

        for (int i = 0; i < argv.Length; i++)
        {
            string a = argv[i];
            // Options are matched case-insensitively anywhere in argv, so a command argument
            // spelled like one of them is taken as an option and never forwarded. A trailing
            // "--cli" or "--start-timeout" with no value is forwarded as an ordinary argument.
            string al = a.ToLowerInvariant();
            if      (al == "--no-start")      noStart = true;
            else if (al == "--status")        statusOnly = true;
            else if (al == "--cancel")        cancelOnly = true;
            else if (al == "--shutdown")      shutdown = true;
            else if (al == "--cli" && i + 1 < argv.Length) cliPath = argv[++i];
            else if (al == "--start-timeout" && i + 1 < argv.Length)
            {
                // A value that isn't a whole number of seconds (or is out of range) is a usage error.
                if (!int.TryParse(argv[++i], out timeout))
                {
                    Console.Error.WriteLine("BiggSkyClient: --start-timeout needs a whole number of seconds.");
                    return 2;
                }
            }
            else args.Add(a);
        }

        // ---------------------------------------------------------------
        // Cancel (no server round-trip needed - just drop the marker file)
        // ---------------------------------------------------------------
        if (cancelOnly)
        {
            // The directory may not exist yet if no server has ever run. The marker is written
            // whether or not a server is running.
            Directory.CreateDirectory(StateDir());
            File.WriteAllText(CancelFile(), "cancel");
            Console.Error.WriteLine("BiggSkyClient: cancel sent.");
            return 0;
        }

        // ---------------------------------------------------------------
        // Status - no server round-trip either; read the state file.
        // ---------------------------------------------------------------
        if (statusOnly)
        {
            int port; string token;
            // Ping only connects and never sends the token, so any listener that accepts on the
            // recorded port counts as running.
            bool running = ReadState(out port, out token) && Ping(port, token);
            if (!running)
            {
                Console.WriteLine("{\"event\":\"info\",\"topic\":\"serve\",\"running\":false}");
                return 1;
            }
            // State fields plus "running":true.  Strip any token field before printing.
            string raw = File.ReadAllText(StateFile());
            // Removes the token field together with its trailing comma, so the printed line never
            // carries the token.
            raw = Regex.Replace(raw, @"""token""\s*:\s*""[^""]*""\s*,?", "");
            // Collapses the file to one line so Substring(1) drops only the opening "{". The
            // remaining fields then follow "running":true; for example {"port":5000} prints as
            // ...,"running":true,"port":5000}.
            raw = Regex.Replace(raw, @"\s*\r?\n\s*", "").Trim();  // one line, skip "{"
            Console.WriteLine("{\"event\":\"info\",\"topic\":\"serve\",\"running\":true," + raw.Substring(1));
            return 0;
        }

        // ---------------------------------------------------------------
        // Shutdown the server
        // ---------------------------------------------------------------
        if (shutdown)
        {
            int port; string token;
            if (!ReadState(out port, out token) || !Ping(port, token))
            {
                Console.Error.WriteLine("BiggSkyClient: no server is running.");
                // Having nothing to stop still counts as success.
                return 0;
            }
            // The exit code is whatever the server's completion line reports for the shutdown
            // request.
            return Send(port, token, new List<string>{ "shutdown" });
        }

        if (args.Count == 0)
        {
            Console.Error.WriteLine("Usage: BiggSkyClient <BiggSkyCLI arguments>  |  --status  |  --cancel  |  --shutdown");
            return 2;
        }

        // ---------------------------------------------------------------
        // Run a command through the server
        // ---------------------------------------------------------------
        int sport = 0; string stoken = null;
        bool have = ReadState(out sport, out stoken) && Ping(sport, stoken);
        if (!have)
        {
            if (noStart)
            {
                Console.Error.WriteLine("BiggSkyClient: no BiggSkyCLI server is running (start one with: BiggSkyCLI serve).");
                return 1;
            }
            if (!StartServer(cliPath, timeout, out sport, out stoken)) return 1;
        }
        return Send(sport, stoken, args);
    }

    /// <summary>
    /// Read port + token from the state file.  A failure (file missing, unreadable or
    /// incomplete) just means "not available" - never a crash.
    /// </summary>
    private static bool ReadState(out int port, out string token)
    {
        port = 0; token = null;
        try
        {
            string t = File.ReadAllText(StateFile());
            Match pm = Regex.Match(t, "\"port\"\\s*:\\s*(\\d+)");
            // Only a hex token is accepted; any other token makes the state read as unavailable.
            Match tm = Regex.Match(t, "\"token\"\\s*:\\s*\"([0-9a-fA-F]+)\"");
            if (!pm.Success || !tm.Success) return false;
            // A port too large for int makes int.Parse throw, and the catch turns that into "not
            // available".
            port = int.Parse(pm.Groups[1].Value);
            token = tm.Groups[1].Value;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Answer "does anything accept on 127.0.0.1:&lt;port&gt;?" within one second.</summary>
    private static bool Ping(int port, string token)
    {
        try
        {
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                // On a timeout the using block disposes the client, which abandons the pending
                // connect.
                if (!r.AsyncWaitHandle.WaitOne(1000)) return false;
                c.EndConnect(r);
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>Find BiggSkyCLI.exe: --cli, then %BIGGSKY_CLI%, then beside this client, then Program Files.</summary>
    private static string FindCli(string given)
    {
        List<string> cands = new List<string>();
        if (!string.IsNullOrEmpty(given)) cands.Add(given);
        string env = Environment.GetEnvironmentVariable("BIGGSKY_CLI");
        if (!string.IsNullOrEmpty(env)) cands.Add(env);
        cands.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BiggSkyCLI.exe"));
        string pf = Environment.GetEnvironmentVariable("ProgramFiles");
        if (!string.IsNullOrEmpty(pf)) cands.Add(Path.Combine(pf, "BiggSky", "application", "BiggSkyCLI.exe"));
        // The first existing candidate wins, so --cli overrides BIGGSKY_CLI, which overrides the
        // client's own folder.
        foreach (string c in cands) if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Start "BiggSkyCLI.exe serve" hidden (it becomes the resident server) and wait for
    /// it to write its state and answer a ping.
    /// </summary>
    private static bool StartServer(string cli, int timeout, out int port, out string token)
    {
        port = 0; token = null;
        string exe = FindCli(cli);
        if (exe == null)
        {
            Console.Error.WriteLine("BiggSkyClient: BiggSkyCLI.exe not found (give --cli <path> or set BIGGSKY_CLI).");
            return false;
        }
        Console.Error.WriteLine("BiggSkyClient: starting the BiggSkyCLI server (" + exe + ") - once, then it stays running...");

        // A stale state file from a dead server would point at a dead port; remove it so
        // the wait below only accepts the new process's answers.
        try { if (File.Exists(StateFile())) File.Delete(StateFile()); } catch { }

        ProcessStartInfo si = new ProcessStartInfo(exe, "serve");
        si.UseShellExecute = true;
        si.WindowStyle = ProcessWindowStyle.Hidden;
        si.WorkingDirectory = Path.GetDirectoryName(exe);
        Process p;
        try { p = Process.Start(si); }
        catch (Exception e)
        {
            Console.Error.WriteLine("BiggSkyClient: could not start " + exe + ": " + e.Message);
            return false;
        }

        Stopwatch wait = Stopwatch.StartNew();
        while (wait.Elapsed.TotalSeconds < timeout)
        {
            // Sleeping before each check polls every 500 ms. A timeout of zero or less skips the
            // loop and fails at once.
            Thread.Sleep(500);
            // An early exit is reported at once instead of waiting out the whole timeout.
            if (p.HasExited)
            {
                Console.Error.WriteLine("BiggSkyClient: the server stopped at start (exit " + p.ExitCode +
                                        ") - run \"BiggSkyCLI serve\" to see why (a licence problem is exit 77).");
                return false;
            }
            if (ReadState(out port, out token) && Ping(port, token))
            {
                Console.Error.WriteLine("BiggSkyClient: server ready in " + wait.Elapsed.TotalSeconds.ToString("0") + " s.");
                return true;
            }
        }
        Console.Error.WriteLine("BiggSkyClient: the server did not answer within " + timeout + " s.");
        return false;
    }

    /// <summary>JSON string literal.</summary>
    private static string Json(string s)
    {
        StringBuilder sb = new StringBuilder("\"");
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c); else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Send one request and relay the server's output.  The returned exit code is the
    /// command's, as reported by the server's completion line.
    /// </summary>
    private static int Send(int port, string token, List<string> args)
    {
        // Json escapes line breaks, so the whole request goes out as the single line written by
        // WriteLine.
        StringBuilder req = new StringBuilder("{\"token\":" + Json(token) + ",\"args\":[");
        for (int i = 0; i < args.Count; i++)
        {
            if (i > 0) req.Append(',');
            req.Append(Json(args[i]));
        }
        req.Append("],\"cwd\":" + Json(Environment.CurrentDirectory) + "}");

        // Ctrl+C -> ask the server's current command to stop.  A second Ctrl+C ends
        // this client at once while the command finishes on its own.
        int ctrlC = 0;
        ConsoleCancelEventHandler onCancel = delegate(object s, ConsoleCancelEventArgs e)
        {
            // On the second Ctrl+C e.Cancel stays false, so the default handling ends this
            // process.
            ctrlC++;
            if (ctrlC == 1)
            {
                // Errors are swallowed so a failed marker write cannot throw out of the Ctrl+C
                // handler.
                try { File.WriteAllText(CancelFile(), "cancel"); } catch { }
                Console.Error.WriteLine("BiggSkyClient: cancelling the command (Ctrl+C again to leave it running and quit).");
                e.Cancel = true;                 // keep this client alive to relay the outcome
            }
        };
        Console.CancelKeyPress += onCancel;

        try
        {
            using (TcpClient tcp = new TcpClient("127.0.0.1", port))
            using (NetworkStream ns = tcp.GetStream())
            using (StreamWriter w = new StreamWriter(ns, new UTF8Encoding(false)))
            using (StreamReader r = new StreamReader(ns, new UTF8Encoding(false)))
            {
                w.WriteLine(req.ToString());
                w.Flush();
                // The completion line must begin exactly with {"event":"served". The greedy ".*"
                // takes the last "exit" on that line, e.g. {"event":"served","exit":3} gives 3.
                Regex done = new Regex("^\\{\"event\":\"served\".*\"exit\":(-?\\d+)");
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    Match m = done.Match(line);
                    // The completion line itself is not printed. An exit value that overflows int
                    // throws and is reported below as exit code 1.
                    if (m.Success) return int.Parse(m.Groups[1].Value);
                    Console.WriteLine(line);
                }
            }
            // Connection closed without the completion line (server crash or shutdown mid-run).
            Console.Error.WriteLine("BiggSkyClient: the server closed the connection before the command finished.");
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("BiggSkyClient: " + e.Message);
            return 1;
        }
    }
}
