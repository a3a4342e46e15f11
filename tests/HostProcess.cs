/*
 * Starts a host executable and collects its standard output on a background thread, while tests
 * send keys and block until the text they expect appears. The line list is shared state: the
 * reader thread appends to it and pulses under its lock, and Lines and WaitFor read it under the
 * same lock. With terminal set, the command runs inside script so the host gets a pseudo-terminal;
 * otherwise mono runs it directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// One of the built hosts, run under mono from the test's folder, driven on stdin; in a
    /// terminal (a pseudo-terminal from script) where it reads single keys.
    /// </summary>
    sealed class HostProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public HostProcess(string exe, bool terminal = false, params string[] environment)
        {
            // The script options are: -q for quiet, -f to flush after each write, -c to run the
            // command, and /dev/null to throw the typescript away.
            var info = new ProcessStartInfo(terminal ? "script" : "mono", terminal ? "-qfc \"mono " + exe + "\" /dev/null" : exe)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            foreach (var pair in environment.Select(e => e.Split('=')))
                info.EnvironmentVariables[pair[0]] = pair[1];
            process = Process.Start(info);
            var output = process.StandardOutput;
            new Thread(() =>
            {
                try
                {
                    string line;
                    // ReadLine returns null at the end of the stream, which ends the thread.
                    while ((line = output.ReadLine()) != null)
                        lock (lines) { lines.Add(line); Monitor.PulseAll(lines); }
                }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while more lines arrive.
        /// </summary>
        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public void Press(string keys = "\n")
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        /// <summary>Waits until count lines of the output contain text; returns those lines.</summary>
        public string[] WaitFor(string text, int count = 1, int seconds = 20)
        {
            // The deadline is fixed once, so repeated wake-ups do not extend the total wait.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
                while (true)
                {
                    var found = lines.Where(l => l.Contains(text)).ToArray();
                    if (found.Length >= count)
                        return found;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("Waited for '" + text + "' in:\n" + string.Join("\n", lines));
                    // Wait releases the lock so the reader can add lines, and it returns on a
                    // pulse or when the remaining time is used up.
                    Monitor.Wait(lines, left);
                }
        }

        public void Dispose()
        {
            // Kill only a process that is still running, so Dispose also works after the host has
            // exited on its own.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}
