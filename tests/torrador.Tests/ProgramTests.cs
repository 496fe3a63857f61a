/*
 * Tests the program end to end through ProgramRun, checking the espeak-ng arguments it speaks and
 * the lines it prints under a fixed CPU load and memory size.
 */
using System.Linq;
using Xunit;

namespace torrador.Tests
{
    public class ProgramTests
    {
        private const string Warning = "WARNING! You are working your CPU to the max! Slow it down turbo!";

        [Fact]
        public void StartUpSpeaksMonitoringThenUpTime()
        {
            // Nine busy ticks to one idle tick give 90 % load, and 2097152 kB is 2048 MB.
            var run = ProgramRun.Until(9, 1, 2097152, (spoken, printed) => spoken.Length >= 2);

            Assert.Equal(new[]
            {
                "-v en+f3 -s 201 Monitoring computer now!",
                "-v en+f3 -s 215 the current system up time is 1 days 2 hours 3 Minutes 4 seconds"
            }, run.Spoken.Take(2));
        }

        [Fact]
        public void FullLoadWarnsFasterEachTimeUpToRateTenAndLowMemoryIsSpoken()
        {
            // The speed is round(175 · 2^(Rate/10)), so 201 is rate 2 (175 · 1.149) and each later
            // warning is one step faster. 350 is rate 10 (175 · 2), heard twice because the rate
            // stops at 10.
            string[] wordsPerMinute = { "201", "215", "231", "247", "265", "284", "305", "327", "350", "350" };
            // Only busy ticks advance, giving 100 % load, and 512000 kB is 500 MB.
            var run = ProgramRun.Until(1, 0, 512000,
                (spoken, printed) => spoken.Count(l => l.EndsWith(Warning)) >= wordsPerMinute.Length);

            Assert.Equal(wordsPerMinute.Select(w => "-v en+m3 -s " + w + " " + Warning),
                run.Spoken.Where(l => l.EndsWith(Warning)).Take(wordsPerMinute.Length));
            Assert.Contains("-v en+m3 -s 215 You have 500 megabytes of memory available.", run.Spoken);
        }

        [Fact]
        public void HighLoadIsSpokenAndTheReportPrintedWithoutAlerts()
        {
            // At 90 % the message is spoken at rate 3, which is 215 words a minute.
            const string cpuMessage = "-v en+f3 -s 215 The current CPU load is 90 percent.";
            const string cpuLine = "CPU Load:                  90 %";
            const string memoryLine = "Available Memory:          2048MB";
            var run = ProgramRun.Until(9, 1, 2097152,
                (spoken, printed) => spoken.Contains(cpuMessage) && printed.Contains(cpuLine) && printed.Contains(memoryLine));

            Assert.Contains(cpuMessage, run.Spoken);
            Assert.Contains(cpuLine, run.Printed);
            Assert.Contains(memoryLine, run.Printed);
            // At 90 % load and 2048 MB, neither the CPU warning nor the memory message may be
            // spoken.
            Assert.DoesNotContain(run.Spoken, l => l.Contains("WARNING") || l.Contains("megabytes"));
        }
    }
}
