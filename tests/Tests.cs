using OpenAI.StandIn;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.SpeechToText
{
    public class Tests : IDisposable
    {
        private static readonly string NL = Environment.NewLine;
        private readonly string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.ini");
        private readonly SpeechToText plugin = new SpeechToText();
        private string audio = Path.GetTempFileName(), url;

        public Tests()
        {
            File.Delete(ini);
            File.WriteAllBytes(audio, new byte[3000]);
        }

        public void Dispose()
        {
            foreach (string file in new[] { audio, audio + ".txt", audio + ".post.txt" }) File.Delete(file);
        }

        private void WriteIni(string lines) => File.WriteAllText(ini, "[SpeechToText]" + NL + lines.Replace(";", NL));

        /// <summary>
        /// Starts the OpenAI stand-in on a free loopback port and writes Settings.ini to point at it.
        /// </summary>
        private Server StartApi(string iniLines, string apiKey = "sk-test")
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            url = prefix + "{0}/{1}";
            WriteIni("ApiUrl=" + url + ";" + iniLines);
            // With apiKey null no key is stored; the rejection test relies on this.
            if (apiKey != null) new Settings().ApiKey = apiKey;
            return new Server(prefix);
        }

        [Fact]
        public void InfoAndActivate()
        {
            // Starting from values Activate must change proves it sets the protocol to Tls12 alone
            // and turns Expect100Continue back on.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            plugin.Activate();
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
            Assert.True(ServicePointManager.Expect100Continue);
            var info = plugin.Info();
            Assert.Equal("Speech To Text", info.Name);
            Assert.Equal(typeof(SpeechToText).Assembly.GetName().Version.ToString(), info.Version);
        }

        [Fact]
        public void RecordingIsTranscribedAndPostProcessed()
        {
            using (StartApi("PostProcessing=true;AudioTemperature=3;ChatTemperature=7;Prompt=Sum up: %text%"))
            {
                plugin.RecordingDone(ref audio, false);
            }
            string transcript = File.ReadAllText(audio + ".txt");
            Assert.Equal(string.Join(NL, "Received " + Path.GetFileName(audio) + ".", "3000 bytes.", "Language not sent.", "Prompt not sent.", "Temperature 0.3."), transcript);
            Assert.Equal("gpt-3.5-turbo-0125 at temperature 0.7 answers." + NL + "Sum up: " + transcript, File.ReadAllText(audio + ".post.txt"));
        }

        [Fact]
        public void DiscardedOrRejectedRecordingWritesNothing()
        {
            using (StartApi("PostProcessing=true"))
            {
                plugin.RecordingDone(ref audio, true);
            }
            using (StartApi("", apiKey: null))
            {
                plugin.RecordingDone(ref audio, false);
            }
            Assert.False(File.Exists(audio + ".txt") || File.Exists(audio + ".post.txt"));
        }

        [Fact]
        public void HelperSendsOnlyRealLanguageReflowsOnlyTextAndInsertsTextOnlyAtPlaceholder()
        {
            using (StartApi(""))
            {
                // Language "auto" is not sent at all.
                Assert.Contains("Language not sent.", new OpenAIHelper("sk", "auto", apiUrl: url).GetTextFromAudio(audio, "text"));
                var helper = new OpenAIHelper("sk", "de", "Names", 0.2, 0.5, url);
                Assert.Equal("{\"text\":\"Received " + Path.GetFileName(audio) + ". 3000 bytes. Language de. Prompt Names. Temperature 0.2.\"}", helper.GetTextFromAudio(audio, "json"));
                // Prompt "Hello" has no %text%, so the transcript is not inserted.
                Assert.Equal("m at temperature 0.5 answers." + NL + "Hello", helper.GetChatResponse("transcript", "Hello", "m"));
            }
        }

        [Fact]
        public void ApiKeyIsStoredProtectedAndTemperaturesInTenths()
        {
            new Settings().ApiKey = "sk-secret";
            Assert.DoesNotContain("sk-secret", File.ReadAllText(ini));
            Assert.Equal("sk-secret", new Settings().ApiKey);

            // A stored key that does not unprotect reads as empty.
            WriteIni("ApiKey=bm12NPZke5UdG0ZrJX==;AudioTemperature=3;ChatTemperature=7");
            var settings = new Settings();
            Assert.Equal(("", 0.3, 0.7), (settings.ApiKey, settings.AudioTemperature, settings.ChatTemperature));
        }

        [Fact]
        public void ConfigureShowsSettingsOkSavesThemCancelDoesNot()
        {
            // The setters write to the ini; the object itself is discarded.
            new Settings { ApiKey = "sk-old", Model = "gpt-4o" };
            string shown = null;
            Configure(form =>
            {
                shown = form.txtApiKey.Text + "|" + form.txtModel.Text;
                form.txtApiKey.Text = "sk-new";
                form.cmbFormat.SelectedItem = "srt";
                form.chkPostProcessing.Checked = true;
                return form.AcceptButton;
            });
            var settings = new Settings();
            Assert.Equal("sk-old|gpt-4o", shown);
            Assert.Equal(("sk-new", "srt", true, "gpt-4o"), (settings.ApiKey, settings.Format, settings.PostProcessing, settings.Model));
            string saved = File.ReadAllText(ini);
            // The key is saved protected, so its plain text never appears in the file.
            Assert.DoesNotContain("sk-new", saved);

            Configure(form =>
            {
                form.txtModel.Text = "other";
                return form.CancelButton;
            });
            // Cancel must leave the file byte for byte as OK left it.
            Assert.Equal(saved, File.ReadAllText(ini));
        }

        /// <summary>
        /// Calls Configure as the host does; once the dialog is up, fills it and presses the button returned.
        /// </summary>
        private void Configure(Func<frmConfigure, IButtonControl> fill)
        {
            // A Windows Forms timer ticks only from a running message loop, so it fires once the
            // dialog shown by Configure is running; stopping it first makes it fire once.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                // Single fails unless exactly one settings dialog is open.
                fill(Application.OpenForms.OfType<frmConfigure>().Single()).PerformClick();
            };
            timer.Start();
            plugin.Configure();
        }
    }
}
