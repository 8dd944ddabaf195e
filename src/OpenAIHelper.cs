using OpenAI_API;
using OpenAI_API.Chat;
using OpenAI_API.Models;
using System;

namespace Plugin.SpeechToText
{
    /// <summary>
    /// Wraps one OpenAI client whose transcription defaults are fixed when it is built, so each
    /// recording gets a new helper with the current settings.
    /// </summary>
    public class OpenAIHelper
    {
        private readonly OpenAIAPI api;
        private readonly double chatTemp;

        public OpenAIHelper(string apiKey, string language, string audioPrompt = "", double audioTemp = 0.1, double chatTemp = 0.1, string apiUrl = "")
        {
            api = new OpenAIAPI(apiKey);

            //Set OpenAI API default request values
            if (!string.IsNullOrWhiteSpace(language) && language != "auto") api.Transcriptions.DefaultRequestArgs.Language = language;
            if (!string.IsNullOrWhiteSpace(audioPrompt)) api.Transcriptions.DefaultRequestArgs.Prompt = audioPrompt;
            api.Transcriptions.DefaultRequestArgs.Temperature = audioTemp;
            if (!string.IsNullOrWhiteSpace(apiUrl)) api.ApiUrlFormat = apiUrl;
            this.chatTemp = chatTemp;
        }

        /// <summary>
        /// Sends the audio file to OpenAI api in order to get the transcription
        /// </summary>
        /// <param name="filename">Filename of the audio file</param>
        /// <param name="format">Output format of the transcription</param>
        /// <returns>The transcription text</returns>
        public string GetTextFromAudio(string filename, string format)
        {
            // Blocks the calling thread until the upload and transcription finish; a failed
            // request surfaces as an exception here.
            string resultText = api.Transcriptions.GetAsFormatAsync(filename, responseFormat: format).Result;
            // Only plain text is reflowed. Other formats are returned unchanged, because inserting
            // line breaks would corrupt their structure.
            if (format == "text")
            {
                resultText = resultText.Replace(". ", "." + Environment.NewLine);
            }
            return resultText;
        }

        /// <summary>
        /// Sends the transcribed text to the OpenAI GPT models for post processing
        /// </summary>
        /// <param name="text">Text to sent to ChatGPT</param>
        /// <param name="prompt">Prompt to use</param>
        /// <param name="model">Model to use</param>
        /// <returns>The resulting text</returns>
        public string GetChatResponse(string text, string prompt, string model)
        {
            Conversation chat = api.Chat.CreateConversation();
            chat.RequestParameters.Temperature = chatTemp;
            chat.Model = model;
            // A prompt without the placeholder is sent on its own and the transcript is not
            // included.
            if (prompt.Contains("%text%"))
            {
                prompt = prompt.Replace("%text%", text);
            }
            chat.AppendUserInput(prompt);

            // Puts each sentence on its own line, the same as plain-text transcripts.
            return chat.GetResponseFromChatbotAsync().Result.Replace(". ", "." + Environment.NewLine);
        }
    }
}
