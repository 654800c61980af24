// Stand-in for the outside library torneTec.Common.Configuration (user settings store); not the real product.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;

namespace torneTec.Common.Configuration
{
    public interface IReadSettings
    {
        bool IsSet(string section, string name);
        int ReadInt32(string section, string name, int defaultValue);
        double ReadFloat64(string section, string name, double defaultValue);
    }

    public interface IWriteSettings
    {
        void WriteInt32(string section, string name, int value);
        void WriteFloat64(string section, string name, double value);
    }

    public interface ISaveSettings
    {
        void Save();
    }

    /// <summary>Settings in a text file of "[section]" lines, each followed by its "name=value" lines
    /// (invariant culture); loaded at creation, written by <see cref="Save"/>.</summary>
    public class SettingsFile : IReadSettings, IWriteSettings, ISaveSettings
    {
        private readonly ConcurrentDictionary<(string Section, string Name), string> values = new ConcurrentDictionary<(string, string), string>();
        private readonly string path;

        public SettingsFile(string path)
        {
            this.path = path;
            string section = null;
            foreach (var line in System.IO.File.Exists(path) ? System.IO.File.ReadLines(path).Select(l => l.Trim()) : Enumerable.Empty<string>())
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (section != null && split > 0)
                {
                    values[(section, line.Substring(0, split))] = line.Substring(split + 1);
                }
            }
        }

        public bool IsSet(string section, string name) => values.ContainsKey((section, name));

        public int ReadInt32(string section, string name, int defaultValue) =>
            int.TryParse(Read(section, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public double ReadFloat64(string section, string name, double defaultValue) =>
            double.TryParse(Read(section, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public void WriteInt32(string section, string name, int value) => values[(section, name)] = value.ToString(CultureInfo.InvariantCulture);

        public void WriteFloat64(string section, string name, double value) => values[(section, name)] = value.ToString("R", CultureInfo.InvariantCulture);

        public void Save() => System.IO.File.WriteAllLines(path, values.OrderBy(v => v.Key).GroupBy(v => v.Key.Section)
            .SelectMany(g => g.Select(v => $"{v.Key.Name}={v.Value}").Prepend($"[{g.Key}]")));

        private string Read(string section, string name) => values.TryGetValue((section, name), out var value) ? value : null;
    }
}
