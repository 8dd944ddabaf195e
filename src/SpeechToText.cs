using Maintenance;
using SnooperPlugin.Interface;
using System;

namespace Plugin.SpeechToText
{
    public class SpeechToText : StandardPlugin
    {
        /// <summary>
        /// Function that should return information about the plugin
        /// </summary>
        /// <returns>ProgInfo object</returns>
        public override ProgInfo Info()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return new ProgInfo()
            {
                Description = "Transcribes an audio file to text using OpenAI API",
                Name = "Speech To Text",
                Version = version.ToString()
            };
        }

        /// <summary>
        /// This function is called when you click on the configure button
        /// in Snooper settings. It shows the configuration form.
        /// </summary>
        public override void Configure()
        {
            // open a form to enter your API key.

            using (var form = new frmConfigure())
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Activate is called when the plugin is loaded.
        /// </summary>
        public override void Activate()
        {
            // Set once at load and process-wide, so every other web request in the host is
            // affected as well.
            System.Net.ServicePointManager.Expect100Continue = true;
            // Assigning replaces the protocol set rather than adding to it, so only TLS 1.2 stays
            // enabled.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }



        /// <summary>
        /// This function is called when a recording is finished.
        /// </summary>
        /// <param name="finalFilename"></param>
        /// <param name="discarded"></param>
        public override void RecordingDone(ref string finalFilename, bool discarded)
        {
            // Discarded recordings produce no text files and no API calls.
            if (discarded) return;
            // Do your work only if the recording was not discarded!
            GenerateTextFiles(finalFilename);
        }

        /// <summary>
        /// Sends the audio files to OpenAI api in order to get the transcription. 
        /// Sends the transcribed text to the OpenAI GPT models.
        /// </summary>
        /// <param name="finalFilename"></param>
        private void GenerateTextFiles(string finalFilename)
        {
            // Any failure is logged and swallowed so the recorder keeps running. No error reaches
            // the user beyond the log.
            try
            {
                LogManager.Instance.LogMessage("INFO", "[Plugin.SpeechToText] Start transcribing file " + finalFilename);
                // Output sits beside the audio with the extension appended, e.g. "a.mp3" gives
                // "a.mp3.txt" and "a.mp3.post.txt". Existing files are overwritten.
                string transcribedFile = finalFilename + ".txt";
                string postProcessed = finalFilename + ".post.txt";
                // Settings are read fresh for each recording, so changes apply to the next one
                // without a reload.
                Settings settings = new Settings();

                OpenAIHelper api = new OpenAIHelper(settings.ApiKey, settings.Language, settings.AudioPrompt, settings.AudioTemperature, settings.ChatTemperature, settings.ApiUrl);
                string resultText = api.GetTextFromAudio(finalFilename, settings.Format);

                // The transcript is written before post-processing starts, so a failed chat call
                // still leaves it on disk.
                System.IO.File.WriteAllText(transcribedFile, resultText);
                LogManager.Instance.LogMessage("INFO", "[Plugin.SpeechToText] transcribing finished");
                if (settings.PostProcessing)
                {
                    LogManager.Instance.LogMessage("INFO", "[Plugin.SpeechToText] Start post processing.");
                    resultText = api.GetChatResponse(resultText, settings.Prompt, settings.Model);
                    System.IO.File.WriteAllText(postProcessed, resultText);
                    LogManager.Instance.LogMessage("INFO", "[Plugin.SpeechToText] post processing finished.");
                }
            } catch (Exception e)
            {
                // Only the message is logged, without the file name or stack trace.
                LogManager.Instance.LogMessage("ERROR", e.Message);
            }                
        }
    }
}
