// Stand-in for the BiggSkyCLI server (the host program itself can't be had here): only its
// "serve" mode as BiggSkyClient uses it, with a few commands of its own (echo, pwd, sleep,
// shutdown) so that every job of the client can run.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal class BiggSkyCLI
{
    /// <summary>One request line, as the client sends it.</summary>
    private class Request
    {
        public string token { get; set; }
        public string[] args { get; set; }
        public string cwd { get; set; }
    }

    [DllImport("libc")] private static extern int setsid();
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int dup2(int from, int to);

    // Beside the client's: %LOCALAPPDATA%\BiggSkyCLI, falling back to the temp dir.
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
        if (argv.Length != 1 || argv[0] != "serve")
        {
            Console.Error.WriteLine("Usage: BiggSkyCLI serve   (this stand-in has no other mode)");
            return 2;
        }

        // Detach, as the hidden server is on Windows: a session of its own (Ctrl+C in the
        // client's terminal doesn't reach it) and nothing held of the client's terminal or pipes.
        setsid();
        int devNull = open("/dev/null", 2 /* O_RDWR */);
        for (int fd = 0; fd <= 2; fd++) dup2(devNull, fd);

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string token = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(StateDir());
        // The token first: the client's --status strips it together with its trailing comma.
        File.WriteAllText(StateFile(), "{\"token\":\"" + token + "\",\"port\":" + port + "}");

        JavaScriptSerializer json = new JavaScriptSerializer();
        bool running = true;
        while (running)
        {
            using (TcpClient c = listener.AcceptTcpClient())
            using (NetworkStream ns = c.GetStream())
            using (StreamReader r = new StreamReader(ns, new UTF8Encoding(false)))
            using (StreamWriter w = new StreamWriter(ns, new UTF8Encoding(false)))
            {
                Request req;
                try
                {
                    string line = r.ReadLine();
                    if (line == null) continue;                   // a ping: connected, sent nothing
                    req = json.Deserialize<Request>(line);
                }
                catch (Exception) { continue; }
                if (req == null || req.token != token || req.args == null) continue;   // refused

                w.NewLine = "\n";
                try
                {
                    int exit = Run(req, w, ref running);
                    w.WriteLine("{\"event\":\"served\",\"exit\":" + exit + "}");
                    w.Flush();
                }
                catch (Exception) { }      // the client has gone, or the command's arguments were off
            }
        }
        File.Delete(StateFile());
        listener.Stop();
        return 0;
    }

    /// <summary>Run one command, writing its output lines; returns its exit code.</summary>
    private static int Run(Request req, StreamWriter w, ref bool running)
    {
        // A marker left from before is not meant for this command.
        File.Delete(CancelFile());
        string cmd = req.args.Length > 0 ? req.args[0] : "";
        switch (cmd)
        {
            case "echo":
                w.WriteLine(string.Join(" ", req.args, 1, req.args.Length - 1));
                return 0;
            case "pwd":
                w.WriteLine(req.cwd);
                return 0;
            case "sleep":
                DateTime end = DateTime.UtcNow.AddSeconds(int.Parse(req.args[1]));
                while (DateTime.UtcNow < end)
                {
                    if (File.Exists(CancelFile()))
                    {
                        File.Delete(CancelFile());
                        w.WriteLine("cancelled");
                        return 130;
                    }
                    Thread.Sleep(100);
                }
                return 0;
            case "shutdown":
                running = false;
                return 0;
            default:
                w.WriteLine("unknown command: " + cmd);
                return 2;
        }
    }
}
