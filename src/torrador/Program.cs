/*
 * Samples CPU load and available memory once a second, printing both and reading warnings aloud
 * through one shared speech synthesizer. Main announces startup and system uptime, then loops
 * forever, speaking when load passes 80 percent or free memory falls below 1024 MB. Both Speak
 * overloads drive the same synthesizer.
 */
using System;
using System.Diagnostics;
using System.Speech.Synthesis;
using System.Threading;

namespace torrador
{
    class Program
    {
        public static SpeechSynthesizer synth = new SpeechSynthesizer();

        static void Main(string[] args)
        {
            Speak("Monitoring computer now!", VoiceGender.Female, 2);


            PerformanceCounter cpuCounter = new PerformanceCounter("Processor information", "% Processor Time", "_Total");
            // Rate-based counters return 0 on their first NextValue, so each counter is read once
            // here to give later reads a baseline.
            cpuCounter.NextValue();

            PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");
            ramCounter.NextValue();

            PerformanceCounter upTimeCounter = new PerformanceCounter("System", "System Up Time");
            upTimeCounter.NextValue();

            // For example, 93784 seconds is spoken as 1 day, 2 hours, 3 minutes and 4 seconds.
            TimeSpan timeSpan = TimeSpan.FromSeconds(upTimeCounter.NextValue());

            string uptime = string.Format("the current system up time is {0} days {1} hours {2} Minutes {3} seconds",
                (int)timeSpan.TotalDays,
                timeSpan.Hours,
                timeSpan.Minutes,
                timeSpan.Seconds);

            Speak(uptime, VoiceGender.Female, 3);
            int warningRate = 2;

            while (true)
            {




                // The reading is truncated to an int, so a load of 99.7 counts as 99 and is
                // reported by the ordinary load message.
                float Cpu = (int)cpuCounter.NextValue();
                int Ram = (int)ramCounter.NextValue();


                Console.WriteLine("CPU Load:                  {0} %", Cpu);
                Console.WriteLine("Available Memory:          {0}MB", Ram);


                if (Cpu > 80)
                {
                    if (Cpu == 100)
                    {
                        // The rate starts at 2 and grows by one per max-load warning, capped at 10
                        // by Math.Min.
                        Speak("WARNING! You are working your CPU to the max! Slow it down turbo!", VoiceGender.Male, Math.Min(warningRate++, 10));
                    }
                    else
                    {
                        string cpuMessage = string.Format("The current CPU load is {0} percent.", Cpu);
                        Speak(cpuMessage, VoiceGender.Female, 3);
                    }
                }

                if (Ram < 1024)
                {
                    string ramMessage = string.Format("You have {0} megabytes of memory available.", Ram);
                    Speak(ramMessage, VoiceGender.Male, 3);
                }

                // Speak blocks until speech ends, so a cycle lasts one second plus any speaking
                // time.
                Thread.Sleep(1000);



            }

        }

        public static void Speak(string message, VoiceGender voiceGender)
        {
            synth.SelectVoiceByHints(voiceGender);
            synth.Speak(message);
        }

        /// <summary>
        /// Rate stays set on the shared synthesizer after this call.
        /// </summary>
        public static void Speak(string message, VoiceGender voiceGender, int rate)
        {
            synth.Rate = rate;
            Speak(message, voiceGender);
        }
    }
}
