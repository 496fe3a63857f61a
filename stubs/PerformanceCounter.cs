// Stands in for Windows' performance counters (System.Diagnostics.PerformanceCounter), which
// read Windows' counters only: it reads Linux's /proc, or the folder that PROC_ROOT names.
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter
    {
        private readonly string categoryName;
        private readonly string counterName;
        private long previousBusy;
        private long previousTotal = -1;

        public PerformanceCounter(string categoryName, string counterName)
            : this(categoryName, counterName, "")
        {
        }

        /// <summary>
        /// This stub ignores instanceName, which Windows uses to pick the counter's instance, and
        /// checks the category and counter only in NextValue, while Windows checks them when the
        /// counter is built.
        /// </summary>
        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            this.categoryName = categoryName;
            this.counterName = counterName;
        }

        public float NextValue()
        {
            switch (categoryName + "/" + counterName)
            {
                case "Processor information/% Processor Time":
                    return NextProcessorTime();
                case "Memory/Available MBytes":
                    return long.Parse(ReadFields("meminfo", "MemAvailable:")[0]) / 1024f;
                case "System/System Up Time":
                    return float.Parse(ReadFields("uptime", "")[0], CultureInfo.InvariantCulture);
                default:
                    throw new InvalidOperationException(string.Format("No counter \"{0}\" in category \"{1}\".", counterName, categoryName));
            }
        }

        // The busy share of the ticks since the previous call; 0 when there is none to compare with.
        private float NextProcessorTime()
        {
            long[] ticks = ReadFields("stat", "cpu ").Take(8).Select(long.Parse).ToArray();
            long total = ticks.Sum();
            long busy = total - ticks[3] - ticks[4];
            float value = previousTotal < 0 || total == previousTotal
                ? 0
                : (float)(100.0 * (busy - previousBusy) / (total - previousTotal));
            previousBusy = busy;
            previousTotal = total;
            return value;
        }

        private static string[] ReadFields(string file, string prefix)
        {
            string root = Environment.GetEnvironmentVariable("PROC_ROOT") ?? "/proc";
            string line = File.ReadLines(Path.Combine(root, file)).First(l => l.StartsWith(prefix));
            return line.Substring(prefix.Length).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
