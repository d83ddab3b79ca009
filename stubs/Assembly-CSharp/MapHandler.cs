// Stand-in for the game's own types: the day's map, its segments and biomes, and the climb's
// progress points.
using UnityEngine;

public class Biome
{
    public enum BiomeType
    {
        Shore = 0,
        Tropics = 1,
        Alpine = 2,
        Volcano = 3,
        Peak = 4,
        Kiln = 5,
        Mesa = 6,
        Roots = 7,
        Swamp = 8
    }
}

public class MapHandler : MonoBehaviour
{
    private static MapHandler _instance;

    public MapSegment[] segments;

    // Set by the host once the map is built.
    public bool initialized;

    // The segment the players are in, as the host says.
    public int currentSegment;

    public static bool Exists => _instance != null;

    public static bool ExistsAndInitialized => Exists && _instance.initialized;

    public static MapSegment CurrentMapSegment =>
        Exists && _instance.segments != null && _instance.currentSegment >= 0 && _instance.currentSegment < _instance.segments.Length
            ? _instance.segments[_instance.currentSegment]
            : null;

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
        public GameObject segmentCampfire;
    }
}

public class MountainProgressHandler : MonoBehaviour
{
    public ProgressPoint[] progressPoints;

    public class ProgressPoint
    {
        public string title;
        public string localizedTitle;
    }
}
