/*
 * The host example: does the part of the game, BepInEx's chainloader and Unity's player loop. It
 * builds the game from a galaxy file, loads the plug-in as BepInEx does, plays script commands
 * frame by frame and prints what the window shows. Commands and file format are in the README.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using PlanetaryAnomalies;
using StarSystemExplorer;
using UnityEngine;
using UnityEngine.UI;

namespace DspHost
{
    public sealed class Host : IDisposable
    {
        private const float FrameSeconds = 0.1f;
        private readonly List<GameObject> pluginObjects = new List<GameObject>();
        private MonoBehaviour plugin;
        private string scriptFolder = Directory.GetCurrentDirectory();

        /// <summary>
        /// Builds the game from the galaxy file, then loads the other listed plug-ins and this one
        /// as BepInEx does: a GameObject, AddComponent (which runs Awake) and a chainloader entry.
        /// </summary>
        public Host(GalaxyFile file)
        {
            EngineLoop.Reset();
            Chainloader.PluginInfos.Clear();
            BuildGame(file);

            foreach (string guid in file.Plugins)
            {
                BaseUnityPlugin other = null;
                if (guid == "com.planetaryanomalies.dsp")
                {
                    other = LoadPlugin<AnomaliesPlugin>();
                    AnomalyManager.Descriptions.Clear();
                    foreach (KeyValuePair<int, string> anomaly in file.Anomalies) AnomalyManager.Descriptions[anomaly.Key] = anomaly.Value;
                }
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0"), Instance = other };
            }

            Plugin explorer = LoadPlugin<Plugin>();
            Chainloader.PluginInfos["com.quavavex.starsystemexplorer"] = new PluginInfo { Metadata = new BepInPlugin("com.quavavex.starsystemexplorer", "Star System Explorer", "3.0.1"), Instance = explorer };
            plugin = explorer;
        }

        /// <summary>
        /// Where the mouse is, in GUI coordinates; the next frame's input and events use it.
        /// </summary>
        public Vector2 Mouse { get; set; }

        /// <summary>
        /// Runs a script: one command a line, # starts a comment. Relative galaxy paths in it are
        /// read from the script's folder.
        /// </summary>
        public void RunScript(string path)
        {
            scriptFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (string line in File.ReadAllLines(path)) Execute(line);
        }

        public void Execute(string line)
        {
            int hash = line.IndexOf('#');
            string command = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            if (command.Length == 0) return;
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "key":
                    KeyCode key = Enum.Parse<KeyCode>(words[1]);
                    Frame(new UnityEngine.Event { type = EventType.KeyDown, keyCode = key }, false, false, key);
                    break;
                case "click":
                    MoveMouse(words, 1);
                    Frame(MouseEvent(EventType.MouseDown), true, true, KeyCode.None);
                    Frame(MouseEvent(EventType.MouseUp), false, false, KeyCode.None);
                    break;
                case "drag":
                    Drag(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]));
                    break;
                case "move":
                    MoveMouse(words, 1);
                    Frame(MouseEvent(EventType.MouseMove), false, false, KeyCode.None);
                    break;
                case "type":
                    foreach (char c in command.Substring(command.IndexOf(' ') + 1))
                    {
                        Frame(new UnityEngine.Event { type = EventType.KeyDown, character = c }, false, false, KeyCode.None);
                    }
                    break;
                case "scroll":
                    MoveMouse(words, 1);
                    UnityEngine.Event wheel = MouseEvent(EventType.ScrollWheel);
                    wheel.delta = new Vector2(0f, Number(words[3]));
                    Frame(wheel, false, false, KeyCode.None);
                    break;
                case "wait":
                    Wait(Number(words[1]));
                    break;
                case "launcher":
                    ClickLauncher();
                    break;
                case "starmap":
                    UIRoot.instance.uiGame.starmap.active = words[1] == "open";
                    Frame();
                    break;
                case "rename":
                    Rename(words[1], int.Parse(words[2]), string.Join(" ", words.Skip(3)));
                    Frame();
                    break;
                case "player":
                    GameMain.mainPlayer.uPosition = new VectorLF3(Number(words[1]), Number(words[2]), Number(words[3]));
                    GameMain.localPlanet = words.Length > 4 ? FindPlanet(int.Parse(words[4])) : null;
                    Frame();
                    break;
                case "galaxy":
                    UIRoot.instance.galaxySelect.settingsGalaxy = GalaxyFile.Load(Path.Combine(scriptFolder, words[1])).Galaxy;
                    UIRoot.instance.galaxySelect.SetStarmapGalaxy();
                    Frame();
                    break;
                case "screen":
                    Frame();
                    PrintScreen();
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + command);
            }
        }

        /// <summary>
        /// One frame: the plug-in's Update, the game's input update, then OnGUI for Layout, the
        /// frame's input event when there is one, and Repaint.
        /// </summary>
        public void Frame(UnityEngine.Event input = null, bool leftHeld = false, bool leftPressed = false, KeyCode keyDown = KeyCode.None)
        {
            EngineLoop.BeginFrame(FrameSeconds);
            GameMain.gameTime += FrameSeconds;
            EngineLoop.SetInput(Mouse, leftHeld, leftPressed, keyDown);
            plugin.SendMessage("Update");
            VFInput.UpdateGameStates();
            EngineLoop.SendGUIEvent(plugin, MouseEvent(EventType.Layout));
            if (input != null) EngineLoop.SendGUIEvent(plugin, input);
            EngineLoop.SendGUIEvent(plugin, MouseEvent(EventType.Repaint));
        }

        /// <summary>
        /// Lets time pass in frames of 0.1 s, each taking 0.1 s of real time too, so that work on
        /// other threads, such as scans, can finish.
        /// </summary>
        public void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++)
            {
                Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
                Frame();
            }
        }

        /// <summary>
        /// Prints each text of the last Repaint with its position, buttons in brackets (marked when
        /// disabled) and text fields in braces, then one line of host state.
        /// </summary>
        public void PrintScreen()
        {
            foreach (DrawnText text in EngineLoop.DrawnTexts)
            {
                string shown = text.Text.Replace('\n', ' ');
                if (text.Kind == DrawnKind.Button) shown = "[" + shown + "]" + (text.Enabled ? string.Empty : " (disabled)");
                if (text.Kind == DrawnKind.TextField) shown = "{" + shown + "}";
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,5} {1,5}  {2}", (int)text.Screen.x, (int)text.Screen.y, shown));
            }
            Console.WriteLine(State());
        }

        /// <summary>
        /// VFInput's flags, the input blocker, the star map's shown and total orbit disks and lines,
        /// the launcher button and the navigation indicator.
        /// </summary>
        public string State()
        {
            string blocker = "none";
            GameObject canvas = GameObject.Find("Star System Explorer - Input Blocker");
            if (canvas != null)
            {
                RectTransform rect = canvas.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.gameObject != canvas);
                float left = Screen.width * 0.5f + rect.anchoredPosition.x - rect.sizeDelta.x * 0.5f;
                float top = Screen.height - (Screen.height * 0.5f + rect.anchoredPosition.y + rect.sizeDelta.y * 0.5f);
                blocker = (canvas.activeSelf ? "active" : "hidden") + string.Format(CultureInfo.InvariantCulture, " at {0},{1} {2}x{3}", (int)left, (int)top, (int)rect.sizeDelta.x, (int)rect.sizeDelta.y);
            }

            UIGame game = UIRoot.instance.uiGame;
            Renderer[] renderers = game.starmap.GetComponentsInChildren<Renderer>(true);
            Renderer[] disks = renderers.Where(r => r is MeshRenderer && r.gameObject.name.StartsWith("orbit disk", StringComparison.Ordinal)).ToArray();
            Renderer[] lines = renderers.Where(r => r is LineRenderer).ToArray();
            string orbits = disks.Count(r => r.enabled) + "/" + disks.Length + " lines " + lines.Count(r => r.enabled) + "/" + lines.Length;
            Button[] buttons = game.lowGroup.GetComponentsInChildren<Button>(true);
            string launcher = buttons.Length == 0 ? "no" : (buttons[0].gameObject.activeSelf ? "shown" : "hidden");

            string indicator = GameMain.mainPlayer == null ? "-" : GameMain.mainPlayer.navigation.indicatorAstroId.ToString(CultureInfo.InvariantCulture);
            return "state | onGUI " + VFInput.onGUI + " onGUIOperate " + VFInput.onGUIOperate + " inScrollView " + VFInput.inScrollView
                + " | blocker " + blocker + " | orbit disks " + orbits + " | launcher " + launcher + " | indicator " + indicator;
        }

        /// <summary>
        /// Unloads the plug-ins: destroying their GameObjects runs OnDestroy.
        /// </summary>
        public void Dispose()
        {
            foreach (GameObject go in pluginObjects) UnityEngine.Object.Destroy(go);
            pluginObjects.Clear();
        }

        private T LoadPlugin<T>() where T : BaseUnityPlugin, new()
        {
            GameObject go = new GameObject(typeof(T).Name);
            pluginObjects.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The game UI (game menu, low UI group and a star map holding a planet, an orbit disk and
        /// an orbit line per planet) exists in every context; its menu is active only in a game.
        /// "game": a running game with a player. "preview": the Galaxy Select screen shows the
        /// galaxy and no game runs. "menu": the menu demo alone.
        /// </summary>
        private static void BuildGame(GalaxyFile file)
        {
            GameMain.instance = new GameMain { isMenuDemo = file.Context != "game" };
            GameMain.isRunning = file.Context == "game";
            GameMain.data = null;
            GameMain.mainPlayer = null;
            GameMain.localPlanet = null;
            GameMain.gameTime = 0;
            VFInput.UpdateGameStates();
            LDB.items = new ItemProtoSet();
            foreach (KeyValuePair<int, string> item in file.Items) LDB.items.Add(new ItemProto { ID = item.Key, name = item.Value });
            UIRoot.instance = new UIRoot { galaxySelect = new UIGalaxySelect() };

            if (file.Context == "preview")
            {
                UIRoot.instance.galaxySelect.active = true;
                UIRoot.instance.galaxySelect.settingsGalaxy = file.Galaxy;
                UIRoot.instance.galaxySelect.SetStarmapGalaxy();
            }
            else if (file.Context == "game")
            {
                GameMain.data = new GameData { galaxy = file.Galaxy };
                GameMain.mainPlayer = new Player { uPosition = file.Player };
                GameMain.localPlanet = file.LocalPlanetId > 0 ? FindPlanet(file.LocalPlanetId) : null;
            }

            UIStarmap starmap = new GameObject("Starmap").AddComponent<UIStarmap>();
            foreach (PlanetData planet in file.Galaxy.stars.SelectMany(s => s.planets))
            {
                new GameObject("planet " + planet.id).AddComponent<MeshRenderer>().transform.SetParent(starmap.transform, false);
                new GameObject("orbit disk " + planet.id).AddComponent<MeshRenderer>().transform.SetParent(starmap.transform, false);
                new GameObject("orbit line " + planet.id).AddComponent<LineRenderer>().transform.SetParent(starmap.transform, false);
            }
            UIGameMenu menu = new GameObject("Game Menu").AddComponent<UIGameMenu>();
            menu.active = file.Context == "game";
            UIRoot.instance.uiGame = new UIGame { starmap = starmap, gameMenu = menu, lowGroup = new GameObject("Low Group").transform };
        }

        private static PlanetData FindPlanet(int id)
        {
            GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : UIRoot.instance.galaxySelect.starmap.galaxyData;
            return galaxy.stars.SelectMany(s => s.planets).FirstOrDefault(p => p.id == id);
        }

        private static void Rename(string kind, int id, string name)
        {
            GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : UIRoot.instance.galaxySelect.starmap.galaxyData;
            if (kind == "star") galaxy.stars.First(s => s.id == id).overrideName = name;
            else FindPlanet(id).overrideName = name;
        }

        /// <summary>
        /// Clicks the launcher button as the EventSystem would, when the game UI shows one.
        /// </summary>
        private void ClickLauncher()
        {
            Button button = UIRoot.instance.uiGame.lowGroup.GetComponentsInChildren<Button>(false).FirstOrDefault();
            if (button == null) Console.WriteLine("launcher: no button to click");
            else button.onClick.Invoke();
            Frame();
        }

        private void Drag(float x1, float y1, float x2, float y2)
        {
            Mouse = new Vector2(x1, y1);
            Frame(MouseEvent(EventType.MouseDown), true, true, KeyCode.None);
            const int steps = 4;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 previous = Mouse;
                Mouse = new Vector2(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps);
                UnityEngine.Event drag = MouseEvent(EventType.MouseDrag);
                drag.delta = Mouse - previous;
                Frame(drag, true, false, KeyCode.None);
            }
            Frame(MouseEvent(EventType.MouseUp), false, false, KeyCode.None);
        }

        private void MoveMouse(string[] words, int index)
        {
            Mouse = new Vector2(Number(words[index]), Number(words[index + 1]));
        }

        private UnityEngine.Event MouseEvent(EventType type)
        {
            return new UnityEngine.Event { type = type, mousePosition = Mouse };
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
