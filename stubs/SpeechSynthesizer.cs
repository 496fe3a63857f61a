// Stands in for Windows' speech synthesizer (System.Speech), which works on Windows only:
// it speaks through Debian's espeak-ng.
using System.Diagnostics;

namespace System.Speech.Synthesis
{
    public enum VoiceGender
    {
        Male,
        Female
    }

    public class SpeechSynthesizer
    {
        private VoiceGender gender;

        // -10 to 10; 0 is espeak-ng's default speed.
        public int Rate { get; set; }

        public void SelectVoiceByHints(VoiceGender gender)
        {
            this.gender = gender;
        }

        // Returns when espeak-ng has finished speaking.
        public void Speak(string textToSpeak)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("espeak-ng");
            startInfo.ArgumentList.Add("-v");
            startInfo.ArgumentList.Add(gender == VoiceGender.Female ? "en+f3" : "en+m3");
            startInfo.ArgumentList.Add("-s");
            startInfo.ArgumentList.Add(Math.Round(175 * Math.Pow(2, Rate / 10.0)).ToString());
            startInfo.ArgumentList.Add(textToSpeak);

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }
    }
}
