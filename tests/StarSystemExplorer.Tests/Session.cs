using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DspHost;

// The plug-in, Harmony's patches and the game stand-in are process-wide, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace StarSystemExplorer.Tests
{
    /// <summary>
    /// One run of the host example in a fresh game folder, with the console captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private readonly string folder;
        private readonly string previousFolder;
        private readonly TextWriter previousOut;
        private readonly StringWriter captured = new StringWriter();
        private int read;

        public Session(JsonNode galaxy, string config = null)
        {
            folder = Path.Combine(Path.GetTempPath(), "sse-" + Guid.NewGuid().ToString("N"));
            string configFolder = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(configFolder);
            if (config != null) File.WriteAllText(Path.Combine(configFolder, "com.quavavex.starsystemexplorer.cfg"), config);
            previousFolder = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            previousOut = Console.Out;
            Console.SetOut(captured);
            Host = new Host(GalaxyFile.Parse(galaxy.ToJsonString()));
        }

        public Host Host { get; }

        public static JsonNode Sample(string name = "galaxy.json")
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample", name)));
        }

        /// <summary>
        /// A galaxy of the given context with stars "Star 01".. each holding planets "Star NN-P".
        /// </summary>
        public static JsonNode Generated(string context, int stars, int planetsPerStar)
        {
            JsonArray starList = new JsonArray();
            for (int s = 1; s <= stars; s++)
            {
                JsonArray planets = new JsonArray();
                for (int p = 1; p <= planetsPerStar; p++)
                {
                    planets.Add(new JsonObject { ["id"] = s * 100 + p, ["name"] = string.Format(CultureInfo.InvariantCulture, "Star {0:00}-{1}", s, p), ["type"] = "Desert", ["luminosity"] = 0.5, ["veinAmounts"] = new JsonObject { ["1"] = 1000 * p } });
                }
                starList.Add(new JsonObject { ["id"] = s, ["name"] = string.Format(CultureInfo.InvariantCulture, "Star {0:00}", s), ["luminosity"] = 1.0, ["position"] = new JsonArray(s, 0, 0), ["planets"] = planets });
            }
            return new JsonObject { ["context"] = context, ["birthStarId"] = 1, ["stars"] = starList };
        }

        /// <summary>
        /// Runs the commands and returns what was printed since the last call.
        /// </summary>
        public string Run(params string[] commands)
        {
            foreach (string command in commands) Host.Execute(command);
            string all = captured.ToString();
            string output = all.Substring(read);
            read = all.Length;
            return output;
        }

        public Session Open()
        {
            Run("key F6", "wait 0.3");
            return this;
        }

        public Screen Show()
        {
            return new Screen(Run("screen"));
        }

        /// <summary>
        /// Clicks 20 px right of and 6 px below the top left corner of the first text shown as given,
        /// clear of the column dividers.
        /// </summary>
        public Screen Click(string text, int right = 20, int down = 6)
        {
            return Click(Show().Find(text), right, down);
        }

        public Screen Click(Screen.Item item, int right = 20, int down = 6)
        {
            Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", item.X + right, item.Y + down));
            return Show();
        }

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(previousOut);
            Directory.SetCurrentDirectory(previousFolder);
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The texts that the host's screen command printed, with their positions, and its state line.
    /// </summary>
    internal sealed class Screen
    {
        private static readonly Regex Line = new Regex(@"^\s*(\d+)\s+(\d+)  (.*)$");

        public Screen(string output)
        {
            Output = output;
            foreach (string line in output.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                Match match = Line.Match(line);
                if (match.Success) Items.Add(new Item(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), match.Groups[3].Value));
                else if (line.StartsWith("state |", StringComparison.Ordinal)) State = line;
            }
        }

        public string Output { get; }

        public List<Item> Items { get; } = new List<Item>();

        public string State { get; private set; }

        public bool Has(string text)
        {
            return Items.Any(i => i.Text == text);
        }

        public List<Item> FindAll(string text)
        {
            return Items.Where(i => i.Text == text).ToList();
        }

        public Item Find(string text)
        {
            Item item = Items.FirstOrDefault(i => i.Text == text);
            if (item == null) throw new InvalidOperationException("Not on screen: " + text + "\n" + Output);
            return item;
        }

        /// <summary>
        /// The texts drawn at the x of the given column header, top to bottom, below the header.
        /// </summary>
        public List<string> Column(string header)
        {
            Item head = Find(header);
            return Items.Where(i => i.X == head.X && i.Y > head.Y).OrderBy(i => i.Y).Select(i => i.Text).ToList();
        }

        public sealed class Item
        {
            public Item(int x, int y, string text)
            {
                X = x;
                Y = y;
                Text = text;
            }

            public int X { get; }

            public int Y { get; }

            public string Text { get; }
        }
    }
}
