/*
 * Reads and writes the plugin's options as keys in the "SpeechToText" section through IniFile,
 * with no caching, so every property access goes to the file. The API key is stored protected and
 * unprotected on read. Temperatures are stored as whole numbers of tenths.
 */
using Maintenance;
using Maintenance.DataSecurity;

namespace Plugin.SpeechToText
{
    internal class Settings : BaseSettings
    {
        public string Format
        {
            get
            {
                // The default "text" is also the format for which GetTextFromAudio breaks the
                // transcript into one sentence per line.
                return IniFile.ReadString("SpeechToText", "Format", "text");
            }
            set
            {
                IniFile.Write("SpeechToText", "Format", value);
            }
        }
        public string Model
        {
            get
            {
                return IniFile.ReadString("SpeechToText", "Model", "gpt-3.5-turbo-0125");
            }
            set
            {
                IniFile.Write("SpeechToText", "Model", value);
            }
        }
        public string Prompt
        {
            get
            {
                // The %text% placeholder is replaced with the transcript in GetChatResponse.
                return IniFile.ReadString("SpeechToText", "Prompt", "Make a short summary of \"%text%\".");
            }
            set
            {
                IniFile.Write("SpeechToText", "Prompt", value);
            }
        }
        /// <summary>
        /// There is no setter, so this value only changes by editing the file.
        /// </summary>
        public string AudioPrompt
        {
            get
            {
                return IniFile.ReadString("SpeechToText", "AudioPrompt", "");
            }
        }
        public string ApiUrl
        {
            get
            {
                return IniFile.ReadString("SpeechToText", "ApiUrl", "");
            }
        }
        public string Language
        {
            get
            {
                // "auto" (or blank) leaves the transcription language unset in OpenAIHelper.
                return  IniFile.ReadString("SpeechToText", "Language", "auto");
            }
            set
            {
                IniFile.Write("SpeechToText", "Language", value);
            }
        }
        public string ApiKey
        {
            get
            {
                try
                {
                    string val = IniFile.ReadString("SpeechToText", "ApiKey", "");
                    // An empty stored value skips Unprotect and returns an empty key.
                    if (val != string.Empty)
                        return DataProtection.Unprotect(val, "(agahopjh16g152");
                    else
                        return string.Empty;
                }
                catch
                {
                    // Any failure while reading or unprotecting is logged, and an empty key is
                    // returned instead of an exception.
                    LogManager.Instance.LogMessage("WARNING", "[Plugin.SpeechToText] API key error");
                    return string.Empty;
                }

            }
            // Protected with the same entropy string the getter uses, so the two must stay
            // identical.
            set => IniFile.Write("SpeechToText", "ApiKey", DataProtection.Protect(value, "(agahopjh16g152"));
        }

        public bool PostProcessing
        {
            get 
            { 
                return IniFile.ReadBoolean("SpeechToText", "PostProcessing", false);
            } 
            
            set
            {
                IniFile.Write("SpeechToText", "PostProcessing", value);
            }
        }

        public double AudioTemperature
        {
            get
            {
                // Dividing by 10d gives tenths as a double: a stored 3 becomes 0.3, and a missing
                // key becomes 0.0.
                return IniFile.ReadInteger("SpeechToText", "AudioTemperature", 0) / 10d;
            }
            
        }
        public double ChatTemperature
        {
            get
            {
                return IniFile.ReadInteger("SpeechToText", "ChatTemperature", 0) / 10d;
            }            
        }
    }
}
