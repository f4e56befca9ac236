/*
 * Runs BengalaEnCasaService as its users do and judges it by the journal service.log in its data
 * folder, along with exit codes and files. The console and mono-service tests start the built exe
 * as a child process. The others construct the service with a program folder and a data folder,
 * call Begin, poll the journal with WaitFor until a marker line appears, then call End. InOrder
 * checks that the expected journal texts appear in sequence, not merely somewhere in the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Bengala.Home.Tests
{
    // Each test runs the program as its users do: the built program by hand or under mono-service, or
    // the service's Begin and End with the stand-in Java of stubs/ in a program folder of its own.
    public class BengalaEnCasaServiceTests
    {
        /// <summary>
        /// The test output folder holds the built exe and the java file that ProgramFolder copies.
        /// </summary>
        private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void ConsoleRunStopsOnALine()
        {
            string dataDir = NewFolder("data");
            // The first output line is read before Enter is sent, so the program is known to be
            // running when the stop request arrives.
            Process program = Start("mono", "\"" + Path.Combine(Built, "BengalaEnCasaService.exe") + "\" --console --data \"" + dataDir + "\"");
            Assert.EndsWith(" runs (" + dataDir + "). Enter stops it.", program.StandardOutput.ReadLine());
            program.StandardInput.WriteLine();
            Assert.True(program.WaitForExit(60000));
            Assert.Equal(0, program.ExitCode);
            InOrder(Journal(dataDir), "service starting", "service stopped");
        }

        [Fact]
        public void ServiceRunUnderMonoServiceStopsOnSigterm()
        {
            // Under Mono the common application data folder is /usr/share.
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bengala en casa");
            // Without this, a leftover "service starting" from an earlier run would satisfy
            // WaitFor at once.
            if (Directory.Exists(dataDir))
            {
                Directory.Delete(dataDir, true);
            }
            string lockFile = Path.Combine(NewFolder("lock"), "service.lock");
            // --no-daemon keeps mono-service in the foreground so WaitForExit can watch it, and
            // the lock file's text is later passed to kill, which sends SIGTERM by default.
            Process manager = Start("mono-service", "--no-daemon -l:" + lockFile + " \"" + Path.Combine(Built, "BengalaEnCasaService.exe") + "\"");
            WaitFor(dataDir, "service starting");
            // The lock file is read only after the journal shows the service starting.
            Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(manager.WaitForExit(60000));
            InOrder(Journal(dataDir), "service starting", "service stopped");
        }

        [Fact]
        public void LaunchPassesEachArgumentWholeInTheDataFolder()
        {
            // The argument list mixes a comment line, a blank line, the two placeholders (one
            // indented), a line with a space and one with quotes. The test expects comment and
            // blank lines dropped, indentation trimmed, placeholders replaced by the program and
            // data folders, and each remaining line passed as one argument.
            string appDir = ProgramFolder("# a comment\n\n$APPDIR\n  $DATADIR\nhas space\nsay \"hi\"\n");
            string dataDir = NewFolder("data folder");
            BengalaEnCasaService service = new BengalaEnCasaService(appDir, dataDir);
            service.Begin();
            // "java: TEMP: " comes last in the expected order, so once it is present the earlier
            // lines are present too.
            string journal = WaitFor(dataDir, "java: TEMP: ");
            service.End();
            // The working folder and TEMP, which is a tmp folder inside the data folder, are
            // checked along with the arguments.
            InOrder(journal, "java: argument: " + appDir + "\r\n", "java: argument: " + dataDir + "\r\n", "java: argument: has space\r\n",
                "java: argument: say \"hi\"\r\n", "java: folder: " + dataDir + "\r\n", "java: TEMP: " + Path.Combine(dataDir, "tmp") + "\r\n");
            Assert.DoesNotContain("comment", journal);
        }

        [Fact]
        public void JavaIsStartedAgainAfterGrowingWaits()
        {
            string dataDir = NewFolder("data");
            // With "--exit=1" Java ends with code 1 each time, and the waits between starts grow
            // from 2 s to 5 s.
            BengalaEnCasaService service = new BengalaEnCasaService(ProgramFolder("--exit=1"), dataDir);
            service.Begin();
            string journal = WaitFor(dataDir, "starting Java again in 5 s");
            service.End();
            InOrder(journal, "Java started", "Java ended by itself with code 1", "starting Java again in 2 s", "Java started", "starting Java again in 5 s");

            // A launch that fails, here for want of an argument list, waits the same way.
            dataDir = NewFolder("data");
            // Passing null writes no args file.
            service = new BengalaEnCasaService(ProgramFolder(null), dataDir);
            service.Begin();
            journal = WaitFor(dataDir, "starting Java again in 2 s");
            service.End();
            InOrder(journal, "could not start Java: ", "starting Java again in 2 s");
        }

        [Fact]
        public void Code3StopsTheServiceWithoutAnotherStart()
        {
            string dataDir = NewFolder("data");
            BengalaEnCasaService service = new BengalaEnCasaService(ProgramFolder("--exit=3"), dataDir);
            service.Begin();
            string journal = WaitFor(dataDir, "service stopped");
            // Code 3 stops the service without End being called, and Java is expected to start
            // exactly once.
            InOrder(journal, "Java ended by itself with code 3", "not starting it again", "service stopped");
            Assert.Single(Regex.Matches(journal, "Java started"));
            Assert.True(File.Exists(Path.Combine(dataDir, "log.txt")));
        }

        [Fact]
        public void StopKillsJavaThatIgnoresItsInputAndCountsOnce()
        {
            string dataDir = NewFolder("data");
            BengalaEnCasaService service = new BengalaEnCasaService(ProgramFolder("--ignore-input"), dataDir);
            service.Begin();
            string journal = WaitFor(dataDir, "java: TEMP: ");
            // The process id is taken from the journal so that /proc can show the process is gone
            // after End.
            string java = Regex.Match(journal, @"Java started \(process (\d+)\)").Groups[1].Value;
            service.End();
            journal = Journal(dataDir);
            InOrder(journal, "stopping Java", "Java did not end in 15 s: ending it", "service stopped");
            Assert.False(Directory.Exists("/proc/" + java));
            // A second End must add nothing to the journal.
            service.End();
            Assert.Equal(journal, Journal(dataDir));
        }

        [Fact]
        public void JournalPast512KBReplacesTheOldOne()
        {
            string dataDir = NewFolder("data");
            // One byte past 512 KiB is enough to make Begin rotate the journal.
            string full = new string('x', 512 * 1024 + 1);
            File.WriteAllText(Path.Combine(dataDir, "service.log"), full);
            File.WriteAllText(Path.Combine(dataDir, "service.old.log"), "older");
            BengalaEnCasaService service = new BengalaEnCasaService(ProgramFolder(null), dataDir);
            service.Begin();
            service.End();
            Assert.Equal(full, File.ReadAllText(Path.Combine(dataDir, "service.old.log")));
            // Skipping the first 20 characters leaves "service starting", so the new journal opens
            // with this run's first entry.
            Assert.StartsWith("service starting", Journal(dataDir).Substring(20));
            // Only service.log and service.old.log remain, so the "older" file is overwritten
            // rather than kept under another name.
            Assert.Equal(2, Directory.GetFiles(dataDir, "service*").Length);
        }

        private static string NewFolder(string name)
        {
            // A GUID parent per call lets one test reuse a name such as "data".
            string folder = Path.Combine(Path.GetTempPath(), "bengala-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A program folder with the stand-in at runtime/bin/java.exe and, unless null, this argument list.
        private static string ProgramFolder(string arguments)
        {
            string folder = NewFolder("app");
            Directory.CreateDirectory(Path.Combine(folder, "runtime", "bin"));
            // The file is named java.exe because the service looks for runtime/bin/java.exe.
            File.Copy(Path.Combine(Built, "java"), Path.Combine(folder, "runtime", "bin", "java.exe"));
            if (arguments != null)
            {
                File.WriteAllText(Path.Combine(folder, "BengalaEnCasaService.args"), arguments);
            }
            return folder;
        }

        private static Process Start(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            // Redirecting standard input and output requires UseShellExecute to be false.
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        private static string Journal(string dataDir)
        {
            string file = Path.Combine(dataDir, "service.log");
            // An empty string for a missing file lets WaitFor poll before the service has created
            // the journal.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        // The machines are shared and at times slow, so the journal is polled for up to a minute.
        private static string WaitFor(string dataDir, string text)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            while (!Journal(dataDir).Contains(text) && DateTime.UtcNow < limit)
            {
                Thread.Sleep(100);
            }
            // After the minute, this assert fails and shows the journal. The return value re-reads
            // the file so that it includes any lines written after the check.
            Assert.Contains(text, Journal(dataDir));
            return Journal(dataDir);
        }

        private static void InOrder(string journal, params string[] texts)
        {
            int at = 0;
            foreach (string text in texts)
            {
                int found = journal.IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "not found in order: " + text + "\n" + journal);
                // Each search resumes past the previous match, so a repeated text such as "Java
                // started" needs a separate occurrence for each mention.
                at = found + text.Length;
            }
        }
    }
}
