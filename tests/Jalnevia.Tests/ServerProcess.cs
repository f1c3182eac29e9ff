/*
 * Starts a program of the solution in a temporary copy of the test output folder, writes its
 * appSettings into an exe.config there, and gathers both of its output streams into one buffer.
 * Tests poll that buffer with WaitFor, send SIGINT with Interrupt, and then read ExitCode, Output
 * or a log file. Dispose stops a program that is still running, first with SIGINT and then with
 * Kill after ten seconds, and deletes the folder. Logs folders are left out of the copy so that
 * each run starts with no earlier logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The tests start programs on fixed ports; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnevia.Tests
{
    /// <summary>
    /// Runs a program of the solution as its users do: "mono X.exe" in a folder of its own, with
    /// its appSettings written into X.exe.config, and stops it with SIGINT (Ctrl+C).
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Both output handlers run on reader threads and append here, so every read and write
        /// takes this lock.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        public string Folder { get; }

        public ServerProcess(string exe, IDictionary<string, string> appSettings, string args = "", IDictionary<string, string> files = null)
        {
            // A new GUID name for each instance keeps concurrent or leftover runs of the same exe
            // apart.
            Folder = Path.Combine(Path.GetTempPath(), "jalnevia-" + Guid.NewGuid().ToString("N"));
            CopyFolder(AppDomain.CurrentDomain.BaseDirectory, Folder);
            // These files are written after the copy, so one with the name of a copied file
            // replaces it; keys are paths relative to Folder.
            foreach (var file in files ?? new Dictionary<string, string>())
                File.WriteAllText(Path.Combine(Folder, file.Key), file.Value);
            // Keys and values go into the XML as they are, with no escaping, so they must not hold
            // quotes, ampersands or angle brackets.
            File.WriteAllText(Path.Combine(Folder, exe + ".config"), "<?xml version=\"1.0\"?><configuration><appSettings>"
                + string.Concat(appSettings.Select(kv => $"<add key=\"{kv.Key}\" value=\"{kv.Value}\" />"))
                + "</appSettings></configuration>");
            var info = new ProcessStartInfo("mono", exe + " " + args)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // Mono then resolves paths with backslashes and any letter case, which paths like
            // Logs\{name}.log need on Linux.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // The program gets end-of-file on its console input at once, so a read from it does
            // not wait.
            process.StandardInput.Close();
            // The asynchronous reads keep both pipes drained; they can only begin after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            // Returns a snapshot of everything received so far; the null line sent at the end of
            // each stream adds an empty line.
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Valid only after the program has ended; Process throws before that.
        /// </summary>
        public int ExitCode => process.ExitCode;

        /// <summary>The program's log of that name (LogManager writes Logs\{name}.log), or "".</summary>
        public string Log(string name)
        {
            string path = Path.Combine(Folder, "Logs", name + ".log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>Waits until the output holds text, or the program ends.</summary>
        public bool WaitFor(string text, int seconds = 20)
        {
            // Polls every 50 ms until the deadline, so a match is seen within about 50 ms of
            // arriving.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (Output.Contains(text)) return true;
                if (process.HasExited)
                {
                    // The parameterless wait also waits for the redirected streams to drain, so
                    // the last check sees the final lines.
                    process.WaitForExit();
                    return Output.Contains(text);
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public bool WaitForExit(int seconds = 20)
        {
            // The timed wait does not wait for the asynchronous output handlers; the second call
            // does, so Output is complete when this returns true.
            if (!process.WaitForExit(seconds * 1000)) return false;
            process.WaitForExit();
            return true;
        }

        public void Interrupt()
        {
            // The kill command sends SIGINT, as Ctrl+C would, and the program can shut down;
            // Process.Kill would end it at once.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                Interrupt();
                // If the program has not ended ten seconds after SIGINT, it is killed outright.
                if (!WaitForExit(10)) process.Kill();
            }
            // An IOException, for example from a file still in use, leaves the folder in the temp
            // path.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Recursive copy that skips every directory named Logs at any depth.
        /// </summary>
        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) != "Logs") CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
