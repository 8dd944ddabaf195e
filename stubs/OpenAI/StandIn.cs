// Stand-in for the OpenAI API, which cannot be reached here: an HttpListener server on a loopback prefix. It cannot
// recognise speech or write a summary, so its answers are computed from what each request sent.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OpenAI.StandIn
{
    public class Server : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private readonly HttpListener listener = new HttpListener();

        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new Server(args[0]);
            Console.WriteLine("OpenAI stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => listener.Close();

        private void Serve()
        {
            try
            {
                while (true) Handle(listener.GetContext());
            }
            catch (HttpListenerException)
            {
                // Closed by Dispose.
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // Latin-1 keeps one char a byte, so uploaded files are counted and split as they were sent.
            string data = new StreamReader(request.InputStream, Latin1).ReadToEnd(), body;
            int status = 200;
            try
            {
                // Any non-empty key is accepted here, while the OpenAI API also answers 401 to a
                // key it does not know.
                if ((request.Headers["Authorization"] ?? "").Replace("Bearer", "").Trim() == "")
                {
                    status = 401;
                    body = Error("You didn't provide an API key.");
                }
                else if (request.Url.AbsolutePath == "/v1/audio/transcriptions")
                {
                    body = Transcribe(request.ContentType, data);
                }
                else
                {
                    // Every other path is answered as a chat completion; the OpenAI API answers an
                    // unknown path with an error.
                    body = Chat(JObject.Parse(Utf8(data)));
                }
            }
            catch (Exception e)
            {
                status = 400;
                body = Error(e.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Utf8(string latin1) => Encoding.UTF8.GetString(Latin1.GetBytes(latin1));

        private static string Error(string message) =>
            JsonConvert.SerializeObject(new { error = new { message } });

        /// <summary>
        /// Reads the multipart form; the transcript names the file, its size and the options that were sent.
        /// </summary>
        private static string Transcribe(string contentType, string data)
        {
            var fields = new Dictionary<string, string>();
            string boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (string part in data.Split(new[] { boundary }, StringSplitOptions.None).Where(p => p.Contains("\r\n\r\n")))
            {
                int split = part.IndexOf("\r\n\r\n");
                string value = part.Substring(split + 4, part.Length - split - 6);
                Match file = Regex.Match(part.Substring(0, split), "filename=\"?([^\";\r\n]+)");
                if (file.Success)
                    fields["file"] = "Received " + file.Groups[1].Value + ". " + value.Length + " bytes.";
                else
                    fields[Regex.Match(part, "\\bname=\"?([^\";\r\n]+)").Groups[1].Value] = Utf8(value);
            }
            string text = fields["file"] + string.Concat(new[] { "Language", "Prompt", "Temperature" }.Select(name =>
                " " + name + (fields.TryGetValue(name.ToLower(), out string value) ? " " + value + "." : " not sent.")));
            fields.TryGetValue("response_format", out string format);
            switch (format)
            {
                case "text":
                    return text;
                case "json":
                // verbose_json gives only text here; the OpenAI API adds fields such as language,
                // duration and segments.
                case "verbose_json":
                    return JsonConvert.SerializeObject(new { text });
                case "srt":
                    return "1\n00:00:00,000 --> 00:00:05,000\n" + text + "\n";
                case "vtt":
                    return "WEBVTT\n\n00:00:00.000 --> 00:00:05.000\n" + text + "\n";
                default:
                    throw new ArgumentException("Unsupported response_format " + format);
            }
        }

        /// <summary>
        /// Answers with the model and temperature received, followed by the last message.
        /// </summary>
        private static string Chat(JObject request)
        {
            JToken message = request["messages"].Last()["content"];
            string content = request["model"] + " at temperature " + request["temperature"] + " answers. " + string.Concat(message.Select(p => p["text"]));
            // Only object and choices are returned; the OpenAI API's completion also carries
            // fields such as id, model and usage.
            return JsonConvert.SerializeObject(new { @object = "chat.completion", choices = new[] { new { message = new { role = "assistant", content } } } });
        }
    }
}
