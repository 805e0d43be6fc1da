/*
 * Stand-in for the game's own Assembly-CSharp: the galaxy, stars, planets and factories, the
 * player, the input state, the UI roots and the item database, with the member names that the
 * plug-in reads (by type or by reflection). The host example fills them from a galaxy file.
 * Scans run on a thread as in the game; vein groups are regrouped from the factory's veins.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public struct VectorLF3
{
    public double x;
    public double y;
    public double z;

    public VectorLF3(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b)
    {
        return new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static VectorLF3 operator *(VectorLF3 a, double d)
    {
        return new VectorLF3(a.x * d, a.y * d, a.z * d);
    }
}

public enum EStarType
{
    MainSeqStar,
    GiantStar,
    WhiteDwarf,
    NeutronStar,
    BlackHole
}

public enum EPlanetType
{
    None,
    Volcanic,
    Ocean,
    Desert,
    Ice,
    Gas
}

public class GameMain
{
    public static GameMain instance;
    public static bool isRunning;
    public static GameData data;
    public static Player mainPlayer;
    public static PlanetData localPlanet;
    public static double gameTime;

    public bool isMenuDemo;
}

public class GameData
{
    public GalaxyData galaxy;
}

public class GalaxyData
{
    public int seed;
    public int birthStarId;
    public StarData[] stars;
}

public class StarData
{
    /// <summary>
    /// How long a scan works before its results count, in milliseconds.
    /// </summary>
    public const int ScanMilliseconds = 300;

    public int id;
    public string name;
    public string overrideName = string.Empty;
    public EStarType type;
    public float luminosity;
    public VectorLF3 position;
    public PlanetData[] planets;
    public volatile bool scanned;

    public string displayName
    {
        get { return string.IsNullOrEmpty(overrideName) ? name : overrideName; }
    }

    /// <summary>
    /// Position in universe units: light years times 2400000.
    /// </summary>
    public VectorLF3 uPosition
    {
        get { return position * 2400000.0; }
    }

    public int astroId
    {
        get { return id * 100; }
    }

    /// <summary>
    /// Scans the star and every planet of it on a worker thread.
    /// </summary>
    public void RunScanningThread()
    {
        Thread worker = new Thread(() =>
        {
            Thread.Sleep(ScanMilliseconds);
            foreach (PlanetData planet in planets)
            {
                planet.scanned = true;
            }
            scanned = true;
        });
        worker.IsBackground = true;
        worker.Start();
    }
}

public class PlanetData
{
    public int id;
    public string name;
    public string overrideName = string.Empty;
    public EPlanetType type;
    public StarData star;
    public int waterItemId;
    public float luminosity;
    public float windStrength;
    public VectorLF3 uPosition;
    /// <summary>
    /// Vein amounts indexed by vein type, 1 to 14.
    /// </summary>
    public long[] veinAmounts = new long[15];
    public VeinGroup[] runtimeVeinGroups = new VeinGroup[0];
    public int[] gasItems = new int[0];
    public float[] gasSpeeds = new float[0];
    public PlanetFactory factory;
    public volatile bool scanned;

    public string displayName
    {
        get { return string.IsNullOrEmpty(overrideName) ? name : overrideName; }
    }

    /// <summary>
    /// Scans this planet on a worker thread.
    /// </summary>
    public void RunScanThread()
    {
        Thread worker = new Thread(() =>
        {
            Thread.Sleep(StarData.ScanMilliseconds);
            scanned = true;
        });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// Planets keep their place here, so the predicted pose is the current position.
    /// </summary>
    public void PredictUPose(double time, out VectorLF3 position, out Quaternion rotation)
    {
        position = uPosition;
        rotation = Quaternion.identity;
    }
}

public struct VeinData
{
    public int type;
    public long amount;
}

public struct VeinGroup
{
    public int type;
    public int count;
    public long amount;
}

public class PlanetFactory
{
    public PlanetData planet;
    public VeinData[] veinPool = new VeinData[0];

    /// <summary>
    /// Groups the factory's veins by type into the planet's runtime vein groups, in type order.
    /// </summary>
    public void RecalculateAllVeinGroups()
    {
        SortedDictionary<int, VeinGroup> groups = new SortedDictionary<int, VeinGroup>();
        foreach (VeinData vein in veinPool)
        {
            if (vein.type <= 0) continue;
            VeinGroup group;
            groups.TryGetValue(vein.type, out group);
            group.type = vein.type;
            group.count++;
            group.amount += vein.amount;
            groups[vein.type] = group;
        }
        planet.runtimeVeinGroups = new List<VeinGroup>(groups.Values).ToArray();
    }
}

public class Player
{
    public VectorLF3 uPosition;
    public PlayerNavigation navigation = new PlayerNavigation();
}

public class PlayerNavigation
{
    public int indicatorAstroId;
}

public static class VFInput
{
    public static bool onGUI;
    public static bool onGUIOperate;
    public static bool inScrollView;

    /// <summary>
    /// Recomputes the input state each frame; with no game UI of its own here, that clears the
    /// three GUI flags. Not inlined, so that a patch on it takes effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        onGUI = false;
        onGUIOperate = false;
        inScrollView = false;
    }
}

public class UIRoot
{
    public static UIRoot instance;

    public UIGame uiGame;
    public UIGalaxySelect galaxySelect;
}

public class UIGame
{
    public UIStarmap starmap;
    public UIGameMenu gameMenu;
    public Transform lowGroup;
}

public class UIStarmap : MonoBehaviour
{
    public bool active;
}

public class UIGameMenu : MonoBehaviour
{
    public bool active;
}

public class UIGalaxySelect
{
    public bool active;
    public UIGalaxySelectStarmap starmap = new UIGalaxySelectStarmap();
    /// <summary>
    /// The galaxy that the chosen settings produce; SetStarmapGalaxy shows it.
    /// </summary>
    public GalaxyData settingsGalaxy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStarmapGalaxy()
    {
        starmap.galaxyData = settingsGalaxy;
    }
}

public class UIGalaxySelectStarmap
{
    public GalaxyData galaxyData;
}

public class ItemProto
{
    public int ID;
    public string name;
}

public class ItemProtoSet
{
    private readonly Dictionary<int, ItemProto> items = new Dictionary<int, ItemProto>();

    public void Add(ItemProto item)
    {
        items[item.ID] = item;
    }

    public ItemProto Select(int id)
    {
        ItemProto item;
        return items.TryGetValue(id, out item) ? item : null;
    }
}

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
}
