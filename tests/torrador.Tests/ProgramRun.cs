/*
 * Runs the program under test in a child dotnet process against a fake proc folder and a fake
 * espeak-ng, then returns what it spoke and printed. Until builds the folder, starts a thread that
 * keeps rewriting stat, launches the process and polls the caller's condition. Teardown kills the
 * process, then stops the writer, then deletes the folder, so nothing is removed while either may
 * still touch it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace torrador.Tests
{
    // Runs the built program as its own process, as a user starts it. PROC_ROOT points at a
    // temporary folder whose stat advances busy and idle ticks in a fixed ratio every 100 ms,
    // and PATH begins with an espeak-ng that logs its arguments, one call a line.
    public static class ProgramRun
    {
        public static (string[] Spoken, string[] Printed) Until(int busyTicks, int idleTicks, long memAvailableKb, Func<string[], string[], bool> done)
        {
            string folder = Directory.CreateTempSubdirectory("torrador").FullName;
            string log = Path.Combine(folder, "espeak.log");
            string espeak = Path.Combine(folder, "espeak-ng");
            // 93784 seconds is 1 day, 2 hours, 3 minutes and 4 seconds (86400 + 7200 + 180 + 4),
            // which the start-up test expects to hear.
            File.WriteAllText(Path.Combine(folder, "uptime"), "93784.50 180000.00\n");
            File.WriteAllText(Path.Combine(folder, "meminfo"), "MemTotal:       4194304 kB\nMemAvailable:   " + memAvailableKb + " kB\n");
            // The script appends "$*", so each log line holds the arguments joined by spaces, such
            // as "-v en+f3 -s 201 text".
            File.WriteAllText(espeak, "#!/bin/sh\necho \"$*\" >> '" + log + "'\n");
            File.SetUnixFileMode(espeak, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            ManualResetEventSlim stop = new ManualResetEventSlim();
            // Both counts start at 1000, so the first stat already has a nonzero total.
            long busy = 1000, idle = 1000;
            WriteStat(folder, busy, idle);
            Thread writer = new Thread(() =>
            {
                // Wait returns false after 100 ms while stop is unset, so the counts advance every
                // 100 ms, and it returns true once stop is set, which ends the loop.
                while (!stop.Wait(100))
                {
                    busy += busyTicks;
                    idle += idleTicks;
                    WriteStat(folder, busy, idle);
                }
            });
            writer.Start();

            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "torrador.dll"));
            startInfo.Environment["PROC_ROOT"] = folder;
            startInfo.Environment["PATH"] = folder + ":" + Environment.GetEnvironmentVariable("PATH");
            startInfo.RedirectStandardOutput = true;
            ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
            Process process = Process.Start(startInfo);
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    printed.Enqueue(e.Data);
                }
            };
            process.BeginOutputReadLine();

            Stopwatch stopwatch = Stopwatch.StartNew();
            // Each poll rereads the log and copies the printed lines. After 20 seconds the loop
            // gives up, and the caller's asserts see whatever was gathered.
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(20) && !done(ReadLog(log), printed.ToArray()))
            {
                Thread.Sleep(100);
            }
            process.Kill();
            process.WaitForExit();
            stop.Set();
            writer.Join();
            string[] spoken = ReadLog(log);
            Directory.Delete(folder, true);
            return (spoken, printed.ToArray());
        }

        private static void WriteStat(string folder, long busy, long idle)
        {
            string next = Path.Combine(folder, "stat.next");
            File.WriteAllText(next, "cpu  " + busy + " 0 0 " + idle + " 0 0 0 0 0 0\ncpu0 " + busy + " 0 0 " + idle + " 0 0 0 0 0 0\n");
            // The file is written beside stat and then moved over it, so a reader never sees a
            // half-written stat.
            File.Move(next, Path.Combine(folder, "stat"), true);
        }

        private static string[] ReadLog(string log)
        {
            // The log exists only after espeak-ng's first call, so an empty array stands for
            // nothing spoken yet.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }
    }
}
