// The host's part of running the plug-in, as the game and its mod loader (BepInEx) do it: the
// lobby, the day's map and the plug-in's manager object.
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameHost
{
    public const string LobbyScene = "Airport";
    public const string MapScene = "Level_0";
    private const float SegmentSpacing = 400f;

    // Sets the game root, boots into the lobby and loads the plug-in as the loader does: a
    // manager object kept across loads, with Plugin added to it.
    public static void Boot(string gameRoot)
    {
        Paths.GameRootPath = gameRoot;
        LoadLobby();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
    }

    // The lobby: a main camera and no map.
    public static void LoadLobby()
    {
        SceneManager.LoadScene(LobbyScene, LoadSceneMode.Single);
        AddCamera();
    }

    // Loads the map scene with an initialised MapHandler over one segment a biome, spaced along
    // z, and a progress point a title (no titles: no MountainProgressHandler).
    public static MapHandler LoadMap(Biome.BiomeType[] biomes, params string[] titles)
    {
        SceneManager.LoadScene(MapScene, LoadSceneMode.Single);
        AddCamera();
        var map = Put<MapHandler>("MapHandler", null, 0, 0, 0);
        map.segments = biomes.Select((b, i) => new MapHandler.MapSegment
        {
            biome = b,
            segmentParent = Put(b + "_Segment", null, 0, 0, i * SegmentSpacing)
        }).ToArray();
        map.initialized = true;
        if (titles.Length > 0)
        {
            Put<MountainProgressHandler>("MountainProgress", null, 0, 0, 0).progressPoints =
                titles.Select(t => new MountainProgressHandler.ProgressPoint { title = t }).ToArray();
        }
        return map;
    }

    // Every scene gets the same fixed camera, behind the map's start and looking along +z.
    private static void AddCamera()
    {
        Put<Camera>("Main Camera", null, 0, 60, -300);
    }

    public static GameObject Put(string name, GameObject parent, float x, float y, float z)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        go.transform.position = new Vector3(x, y, z);
        return go;
    }

    public static T Put<T>(string name, GameObject parent, float x, float y, float z) where T : Component
    {
        return Put(name, parent, x, y, z).AddComponent<T>();
    }

    // A variant child of a segment; only the active one is the day's.
    public static void Variant<T>(GameObject segment, string name, bool active) where T : Component
    {
        Put<T>(name, segment, 0, 0, segment.transform.position.z).gameObject.SetActive(active);
    }

    public static Luggage PutLuggage(string displayName, GameObject parent, float x, float y, float z, bool open)
    {
        var l = Put<Luggage>("Luggage_" + displayName.Replace(" ", ""), parent, x, y, z);
        l.displayName = displayName;
        l.IsOpen = open;
        return l;
    }

    // The day's sample map: six segments with their variants, and targets for every category.
    public static MapHandler LoadSampleMap()
    {
        var b = new[]
        {
            Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine,
            Biome.BiomeType.Mesa, Biome.BiomeType.Roots, Biome.BiomeType.Swamp
        };
        var map = LoadMap(b, "Shore", "Tropics", "Alpine", "Mesa", "Roots", "");
        // The last point has only its localised title.
        Object.FindObjectOfType<MountainProgressHandler>().progressPoints[5].localizedTitle = "Gloom";
        var s = map.segments.Select(seg => seg.segmentParent).ToArray();

        Variant<BiomeVariant>(s[0], "Default", false);
        Variant<BiomeVariant>(s[0], "SnakeBeach", true);
        Variant<BiomeVariant>(s[1], "Pillars", true);
        Variant<BiomeVariant>(s[1], "Lava", false);
        Variant<BiomeVariant>(s[2], "Spiky", true);
        Variant<VariantObject>(s[3], "NoVariant", false);
        Variant<VariantObject>(s[3], "CacusHell", true);
        Variant<VariantObject>(s[4], "Redwoods Clearcut", true);

        // Shore: two mandrakes close together, and a clown luggage.
        Put<Mandrake>("Mandrake", s[0], 10, 2, 10);
        Put<Mandrake>("Mandrake", s[0], 30, 8, 20);
        PutLuggage("Clown Luggage", s[0], -20, 0, 30, false);

        // A scout off the map holding a mandrake.
        var scout = Put<Character>("Scout", null, 100, 0, 200);
        Put<Mandrake>("Mandrake", scout.gameObject, 100, 1, 200).gameObject.AddComponent<Item>();

        // Tropics: a beehive, honey away from it, a plain luggage.
        Put<Beehive>("Beehive", s[1], 50, 20, 400);
        Put<Item>("Honey", s[1], -60, 0, 420);
        PutLuggage("Luggage", s[1], 0, 0, 410, false);

        // Alpine: a capybara, a hot spring that it suppresses, an open clown luggage.
        Put<Capybara>("Capybara", s[2], 0, 5, 810);
        Put("HotSpring", s[2], 40, 0, 850);
        PutLuggage("Clown Luggage", s[2], 10, 0, 820, true);

        // Mesa: an oasis, and a mirage with its fake.
        Put("Oasis", s[3], 0, 0, 1210);
        var fake = Put("Oasis (1)", s[3], -100, 0, 1250);
        Put<Mirage>("Mirage", s[3], 100, 0, 1250).objectsToHide = new[] { fake };

        // Roots: a mandrake far off.
        Put<Mandrake>("Mandrake", s[4], 0, 3, 1610);

        // Swamp: a bug, a bell tower and jester bells.
        Put<EarlyWorm>("EarlyWorm", s[5], 20, 1, 2010);
        Put("BellTower", s[5], 0, 30, 2050);
        Put<Peak.JesterBells>("Jester", s[5], -80, 0, 2000);
        return map;
    }

    // As the engine does on quit: every object goes.
    public static void Quit()
    {
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null))
        {
            Object.Destroy(go);
        }
    }
}
