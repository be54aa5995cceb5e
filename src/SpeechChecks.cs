/*
 * Self-tests offline speech recognition and writes either a PASS line or the exception text to the
 * report path, returning 0 or 1. It picks a recognizer language, preferring one starting with
 * "zh", and speaks a sample sentence into a temporary WAV file with a voice of the same culture.
 * It then transcribes that file under a 45-second timeout and requires some text back. Last, it
 * checks that an already-cancelled token makes Transcribe throw OperationCanceledException. The
 * WAV file is deleted whether the test passed or failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeTia
{
    internal static class SpeechChecks
    {
        public static int Run(string report)
        {
            string fixture=Path.Combine(Path.GetTempPath(),"aiod-speech-"+Guid.NewGuid().ToString("N")+".wav");
            try
            {
                var languages=LocalSpeech.Languages();
                string language=languages.FirstOrDefault(x=>x.StartsWith("zh"))??languages.FirstOrDefault();
                if(language==null)throw new Exception("No speech recognizer installed");
                using(var synth=new SpeechSynthesizer())
                {
                    var voice=synth.GetInstalledVoices().FirstOrDefault(v=>v.VoiceInfo.Culture.Name==language);
                    if(voice==null)throw new Exception("No matching test voice installed");
                    synth.SelectVoice(voice.VoiceInfo.Name);
                    synth.SetOutputToWaveFile(fixture);
                    synth.Speak(language.StartsWith("zh")?"今天天气很好，我们一起去公园散步。":"Today is a good day. We are testing speech recognition.");
                }
                var phrases=new Phrases();
                using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                    Task.Run(()=>LocalSpeech.Transcribe(fixture,language,phrases,timeout.Token)).GetAwaiter().GetResult();
                if(phrases.Text.Length==0)throw new Exception("No speech recognized from fixture");
                using(var cts=new CancellationTokenSource())
                {
                    // The token is cancelled before the call, so returning normally counts as
                    // failure.
                    cts.Cancel();
                    try{LocalSpeech.Transcribe(fixture,language,phrases,cts.Token).GetAwaiter().GetResult();throw new Exception("Cancellation ignored");}catch(OperationCanceledException){}
                }
                File.WriteAllText(report,"PASS: offline WAV transcription and cancellation; microphone not exercised. Result: "+phrases.Text);return 0;
            }
            catch(Exception exception){File.WriteAllText(report,exception.ToString());return 1;}
            finally{if(File.Exists(fixture))File.Delete(fixture);}
        }
        /// <summary>
        /// Collects reported phrases; Report locks the builder so calls from different threads
        /// don't interleave appends.
        /// </summary>
        private sealed class Phrases:IProgress<string>
        {
            public readonly StringBuilder Text=new StringBuilder();
            public void Report(string text){lock(Text)Text.AppendLine(text);}
        }
    }
}
