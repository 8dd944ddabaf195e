// Stand-in for the host recorder: its plug-in interface, its Maintenance library and the loading of plug-ins.
using IniParser;
using IniParser.Model;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SnooperPlugin.Interface
{
    public class ProgInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
    }

    public abstract class StandardPlugin
    {
        public virtual ProgInfo Info() => new ProgInfo();
        public virtual void Configure() { }
        public virtual void Activate() { }
        public virtual void RecordingDone(ref string finalFilename, bool discarded) { }
    }

    public static class Program
    {
        /// <summary>
        /// Activates each plug-in in the Plugin.*.dll files beside the host and calls it as args[0] asks.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string command = args.FirstOrDefault(), file = args.Skip(1).FirstOrDefault();
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Plugin.*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => !t.IsAbstract && typeof(StandardPlugin).IsAssignableFrom(t)))
                {
                    var plugin = (StandardPlugin)Activator.CreateInstance(type);
                    plugin.Activate();
                    if (command == "info")
                        Console.WriteLine(plugin.Info().Name + " " + plugin.Info().Version + ": " + plugin.Info().Description);
                    else if (command == "configure")
                        plugin.Configure();
                    else if (command == "record" || command == "discard")
                        plugin.RecordingDone(ref file, command == "discard");
                }
            }
        }
    }
}

namespace Maintenance
{
    public class LogManager
    {
        public static LogManager Instance { get; } = new LogManager();

        public void LogMessage(string level, string message) => Console.WriteLine(level + " " + message);
    }

    public class BaseSettings
    {
        protected readonly IniFile IniFile = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.ini"));
    }

    /// <summary>
    /// The host's ini file through ini-parser; every call reads the file again.
    /// </summary>
    public class IniFile
    {
        private readonly FileIniDataParser parser = new FileIniDataParser();
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
            parser.Parser.Configuration.CommentString = "#";
        }

        public string ReadString(string section, string key, string defaultValue) => Data()[section]?[key] ?? defaultValue;

        public int ReadInteger(string section, string key, int defaultValue) =>
            int.TryParse(ReadString(section, key, ""), out int value) ? value : defaultValue;

        public bool ReadBoolean(string section, string key, bool defaultValue) =>
            bool.TryParse(ReadString(section, key, ""), out bool value) ? value : defaultValue;

        public void Write(string section, string key, bool value) => Write(section, key, value.ToString());

        public void Write(string section, string key, string value)
        {
            IniData data = Data();
            data.Sections.AddSection(section);
            data[section][key] = value;
            parser.WriteFile(path, data);
        }

        private IniData Data() => File.Exists(path) ? parser.ReadFile(path) : new IniData();
    }
}

namespace Maintenance.DataSecurity
{
    /// <summary>
    /// Protects text for the current user with the entropy string; the result is base64 text.
    /// </summary>
    public static class DataProtection
    {
        public static string Protect(string value, string entropy) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));

        public static string Unprotect(string value, string entropy) =>
            Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));
    }
}
