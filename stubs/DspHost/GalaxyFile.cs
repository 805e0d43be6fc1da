/*
 * Part of the host example: reads a galaxy file (JSON, format in README) into the game's own
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DspHost
{
    /// <summary>
    /// What a galaxy file holds: the context to start in, the galaxy, the other plug-ins that are
    /// installed, the player, the item names and the anomalies mod's text per planet.
    /// </summary>
    public sealed class GalaxyFile
    {
        public string Context = "game";
        public GalaxyData Galaxy;
        public List<string> Plugins = new List<string>();
        public VectorLF3 Player;
        public int LocalPlanetId;
        public Dictionary<int, string> Items = new Dictionary<int, string>();
        public Dictionary<int, string> Anomalies = new Dictionary<int, string>();

        public static GalaxyFile Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static GalaxyFile Parse(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            JsonElement root = document.RootElement;
            GalaxyFile file = new GalaxyFile();
            file.Context = Text(root, "context", "game");
            file.Galaxy = new GalaxyData { seed = Int(root, "seed"), birthStarId = Int(root, "birthStarId") };
            file.Player = Vector(root, "player");
            file.LocalPlanetId = Int(root, "localPlanetId");
            if (root.TryGetProperty("plugins", out JsonElement plugins))
            {
                file.Plugins = plugins.EnumerateArray().Select(p => p.GetString()).ToList();
            }
            if (root.TryGetProperty("items", out JsonElement items))
            {
                foreach (JsonProperty item in items.EnumerateObject()) file.Items[int.Parse(item.Name)] = item.Value.GetString();
            }

            List<StarData> stars = new List<StarData>();
            foreach (JsonElement s in Array(root, "stars"))
            {
                StarData star = new StarData
                {
                    id = Int(s, "id"),
                    name = Text(s, "name", "Star"),
                    type = Enum.Parse<EStarType>(Text(s, "type", "MainSeqStar")),
                    luminosity = (float)Number(s, "luminosity"),
                    position = Vector(s, "position"),
                    scanned = Bool(s, "scanned"),
                };
                List<PlanetData> planets = new List<PlanetData>();
                foreach (JsonElement p in Array(s, "planets"))
                {
                    planets.Add(ReadPlanet(p, star, file));
                }
                star.planets = planets.ToArray();
                stars.Add(star);
            }
            file.Galaxy.stars = stars.ToArray();
            return file;
        }

        private static PlanetData ReadPlanet(JsonElement p, StarData star, GalaxyFile file)
        {
            PlanetData planet = new PlanetData
            {
                id = Int(p, "id"),
                name = Text(p, "name", "Planet"),
                type = Enum.Parse<EPlanetType>(Text(p, "type", "None")),
                star = star,
                waterItemId = Int(p, "waterItemId"),
                luminosity = (float)Number(p, "luminosity"),
                windStrength = (float)Number(p, "windStrength"),
                uPosition = p.TryGetProperty("uPosition", out _) ? Vector(p, "uPosition") : star.uPosition,
                gasItems = Array(p, "gasItems").Select(g => g.GetInt32()).ToArray(),
                gasSpeeds = Array(p, "gasSpeeds").Select(g => (float)g.GetDouble()).ToArray(),
                scanned = Bool(p, "scanned"),
            };
            if (p.TryGetProperty("veinAmounts", out JsonElement veins))
            {
                foreach (JsonProperty vein in veins.EnumerateObject()) planet.veinAmounts[int.Parse(vein.Name)] = vein.Value.GetInt64();
            }
            if (p.TryGetProperty("factoryVeins", out JsonElement factoryVeins))
            {
                planet.factory = new PlanetFactory
                {
                    planet = planet,
                    veinPool = factoryVeins.EnumerateArray().Select(v => new VeinData { type = Int(v, "type"), amount = v.GetProperty("amount").GetInt64() }).ToArray(),
                };
            }
            file.Anomalies[planet.id] = Text(p, "anomaly", string.Empty);
            return planet;
        }

        private static IEnumerable<JsonElement> Array(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }

        private static string Text(JsonElement e, string name, string fallback)
        {
            return e.TryGetProperty(name, out JsonElement value) ? value.GetString() : fallback;
        }

        private static int Int(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) ? value.GetInt32() : 0;
        }

        private static double Number(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) ? value.GetDouble() : 0;
        }

        private static bool Bool(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) && value.GetBoolean();
        }

        private static VectorLF3 Vector(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out JsonElement value)) return new VectorLF3();
            double[] xyz = value.EnumerateArray().Select(v => v.GetDouble()).ToArray();
            return new VectorLF3(xyz[0], xyz[1], xyz[2]);
        }
    }
}
