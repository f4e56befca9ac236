using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Bengala.Home
{
    // The Windows service: it keeps Bengala alive from boot, with no user logged in, and no terminal window. The Java command comes from
    // BengalaEnCasaService.args next to the program, with $APPDIR and $DATADIR replaced.
    // When that command ends with code 3, Bengala does not want to run again (its data folder was moved), and the reason is already in its log.txt.
    // Restarting makes no sense then, so it does not start again: the service stops by itself.
    public class BengalaEnCasaService : ServiceBase
    {
        public const string Name = "BengalaEnCasa";
        private const int DoNotRestart = 3;

        private readonly string appDir;
        private readonly string dataDir;
        private readonly object gate = new object();
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        private readonly object logGate = new object();
        private Process child;
        private bool stopping;

        public BengalaEnCasaService(string appDir, string dataDir)
        {
            // BaseDirectory ends in a backslash; trimming keeps $APPDIR and $DATADIR free of it,
            // so C:\App\ replaces as C:\App.
            this.appDir = appDir.TrimEnd('\\');
            this.dataDir = dataDir.TrimEnd('\\');
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            AutoLog = false;
        }

        // ---- the service -------------------------------------------------

        protected override void OnStart(string[] args)
        {
            Begin();
        }

        protected override void OnStop()
        {
            End();
        }

        protected override void OnShutdown()
        {
            End();
        }

        public void Begin()
        {
            // The data folder must exist before the first Log call, which writes into it.
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(Path.Combine(dataDir, "tmp"));
            Log("service starting (" + appDir + ")");
            Thread watcher = new Thread(Run);
            // A background thread does not keep the console run alive after End returns.
            watcher.IsBackground = true;
            watcher.Name = "bengala-watch";
            watcher.Start();
        }

        public void End()
        {
            Process current;
            lock (gate)
            {
                // End can be reached more than once (stop, shutdown, or Stop after code 3); only
                // the first call does the work.
                if (stopping)
                {
                    return;
                }
                stopping = true;
                current = child;
            }
            // Wakes the wait between tries at once, so no new Java is launched after a stop.
            stopRequested.Set();
            if (current == null)
            {
                Log("service stopped");
                return;
            }
            Log("stopping Java");
            try
            {
                // Closing Java's input is the first, gentle request to end; it is killed only
                // after 15 s.
                current.StandardInput.Close();
            }
            catch (Exception fail)
            {
                Log("could not close Java's input: " + fail.Message);
            }
            try
            {
                // 20 s covers the 15 s wait plus the 5 s after Kill. The call can fail outside the
                // service manager, as under --console, and the stop goes on regardless.
                RequestAdditionalTime(20000);
            }
            catch (Exception)
            {
            }
            bool ended = false;
            try
            {
                ended = current.WaitForExit(15000);
            }
            catch (Exception)
            {
                // If the wait itself fails, the process is treated as gone rather than killed.
                ended = true;
            }
            if (!ended)
            {
                Log("Java did not end in 15 s: ending it");
                try
                {
                    current.Kill();
                    current.WaitForExit(5000);
                }
                catch (Exception fail)
                {
                    Log("could not end Java: " + fail.Message);
                }
            }
            Log("service stopped");
        }

        // ---- the guard: it makes Java run and starts it again when it ends ---------

        private void Run()
        {
            int[] stagesInSeconds = new int[] { 2, 5, 15, 30, 60 };
            int tries = 0;
            int delay;
            do
            {
                DateTime startedAt = DateTime.UtcNow;
                Process process = null;
                try
                {
                    process = Launch();
                }
                catch (Exception fail)
                {
                    Log("could not start Java: " + fail.Message);
                }
                if (process != null)
                {
                    bool stoppingNow;
                    lock (gate)
                    {
                        stoppingNow = stopping;
                        // Reading stopping and publishing child under one lock means either End
                        // sees this process and stops it, or this thread sees the stop and ends it
                        // here; none is left running.
                        child = process;
                    }
                    if (stoppingNow)
                    {
                        // the stop came in the same moment Java started
                        try
                        {
                            process.StandardInput.Close();
                            if (!process.WaitForExit(15000))
                            {
                                process.Kill();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        return;
                    }
                    process.WaitForExit();
                    int exitCode = process.ExitCode;
                    lock (gate)
                    {
                        child = null;
                        // When a stop is under way, End owns the ending and no restart or
                        // exit-code handling may follow.
                        if (stopping)
                        {
                            return;
                        }
                    }
                    // End can no longer reach this process, so its handles and pipes are released
                    // here; else they would build up with every restart.
                    process.Dispose();
                    Log("Java ended by itself with code " + exitCode);
                    if (exitCode == DoNotRestart)
                    {
                        // Java already left the cause in log.txt; the service is stopped from another thread
                        Log("not starting it again: see log.txt (its data folder was moved). The service stops.");
                        // Stop runs OnStop and so End; child is already null here, so End only
                        // sets the flags and logs.
                        ThreadPool.QueueUserWorkItem(delegate(object param)
                        {
                            try
                            {
                                Stop();
                            }
                            catch (Exception)
                            {
                            }
                        });
                        return;
                    }
                }
                if ((DateTime.UtcNow - startedAt).TotalMinutes >= 5)
                {
                    tries = 0;
                }
                // Each quick end waits longer: 2, 5, 15, 30, then 60 s for every later try. A run
                // of at least 5 minutes resets the wait to 2 s. A failed launch goes through the
                // same waits.
                delay = stagesInSeconds[Math.Min(tries, stagesInSeconds.Length - 1)];
                tries++;
                Log("starting Java again in " + delay + " s");
            }
            while (!stopRequested.WaitOne(delay * 1000));
        }

        private Process Launch()
        {
            string javaFile = Path.Combine(appDir, "runtime\\bin\\java.exe");
            string listFile = Path.Combine(appDir, "BengalaEnCasaService.args");
            List<string> arguments = new List<string>();
            foreach (string line in File.ReadAllLines(listFile, Encoding.UTF8))
            {
                string item = line.Trim();
                // Each remaining line is one whole argument; blank lines and lines starting with #
                // are skipped.
                if (item.Length == 0 || item.StartsWith("#"))
                {
                    continue;
                }
                arguments.Add(item.Replace("$APPDIR", appDir).Replace("$DATADIR", dataDir));
            }
            StringBuilder commandLine = new StringBuilder();
            foreach (string item in arguments)
            {
                if (commandLine.Length > 0)
                {
                    commandLine.Append(' ');
                }
                commandLine.Append(Quote(item));
            }
            string temporaryFolder = Path.Combine(dataDir, "tmp");
            Directory.CreateDirectory(temporaryFolder);
            ProcessStartInfo start = new ProcessStartInfo(javaFile, commandLine.ToString());
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WorkingDirectory = dataDir;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;
            // Java's temporary files go into the data folder instead of the system profile
            start.EnvironmentVariables["TEMP"] = temporaryFolder;
            start.EnvironmentVariables["TMP"] = temporaryFolder;
            Process process = new Process();
            process.StartInfo = start;
            // standard output is read and discarded; error output goes to the service's log
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
            process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    Log("java: " + e.Data);
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Log("Java started (process " + process.Id + ")");
            return process;
        }

        // Quoting an argument for CreateProcess: in quotes when it has spaces, tabs or quotes, and a backslash goes out double only before a quote.
        private static string Quote(string item)
        {
            // An empty argument must still go out as "" or it would vanish from the command line,
            // so only non-empty items free of spaces, tabs and quotes are passed bare.
            if (item.Length > 0 && item.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
            {
                return item;
            }
            StringBuilder result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in item)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself: a\"b becomes "a\\\"b" inside the quotes.
                    result.Append('\\', backslashes * 2 + 1);
                    result.Append('"');
                }
                else
                {
                    result.Append('\\', backslashes);
                    result.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\My Dir\
            // becomes "C:\My Dir\\".
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }

        // ---- the service's journal: service.log in the data folder, apart from Bengala's log.txt ----------

        private void Log(string message)
        {
            lock (logGate)
            {
                try
                {
                    string logFile = Path.Combine(dataDir, "service.log");
                    FileInfo logInfo = new FileInfo(logFile);
                    // Past 512 KB the log becomes service.old.log, replacing the previous one, so
                    // at most two files are kept.
                    if (logInfo.Exists && logInfo.Length > 512 * 1024)
                    {
                        string history = Path.Combine(dataDir, "service.old.log");
                        if (File.Exists(history))
                        {
                            File.Delete(history);
                        }
                        File.Move(logFile, history);
                    }
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", Encoding.UTF8);
                }
                catch (Exception)
                {
                    // recording a failure cannot be allowed to bring the service down
                }
            }
        }

        // Without arguments, Windows runs it as a service; with --console, in a window, for whoever wants to try it by hand. --data picks the
        // data folder; without it, the one under the common application data.
        private static int Main(string[] args)
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bengala en casa");
            if (args.Length > 0 && args[0] == "--console")
            {
                // --data is honoured only as the second argument, after --console.
                if (args.Length > 2 && args[1] == "--data")
                {
                    dataDir = Path.GetFullPath(args[2]);
                }
                BengalaEnCasaService service = new BengalaEnCasaService(appDir, dataDir);
                service.Begin();
                Console.WriteLine("Bengala en casa runs (" + dataDir + "). Enter stops it.");
                Console.ReadLine();
                service.End();
                return 0;
            }
            ServiceBase.Run(new BengalaEnCasaService(appDir, dataDir));
            return 0;
        }
    }
}
