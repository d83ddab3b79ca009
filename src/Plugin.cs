/*
 * Finds six kinds of in-map targets while the on-screen panel is open, merges nearby hits into
 * clusters, and hands each category's points to its own BeaconRenderer, with labels drawn over
 * them in OnGUI. Update reads the hotkeys and calls ScanNow on a timer. ScanNow first checks that
 * a map is initialized, then refreshes the climb order, segment roots, character exclusions and
 * today's segment variants before sending each category to its scanner. The item and capybara
 * scanners depend on _roots, _excludeChars and the shared _tmpTransforms buffer being refreshed
 * earlier in the same scan. Clown luggage hits are assigned to segments and, like today's
 * per-segment variants, written to report files when their result signature changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Peak;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// 实时方位模式：扫描地图 Transform，聚类后用光柱标出“曼德拉 + 卡皮巴拉 + 雾沼虫 + 蜂巢/蜂蜜 + 钟塔 + 小丑行李”。
/// </summary>
[BepInPlugin("com.mandrake.bugfinder", "PEAK Finder", "3.2.1")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Panel status text, set by ScanNow on the not-in-map path and by UpdateStatus after a full
    /// scan.
    /// </summary>
    private string _status = "";
    /// <summary>
    /// Scene name of the MapHandler found by ScanNow; empty outside a map, which the panel shows as
    /// "-".
    /// </summary>
    private string _mapName = "";

    // ----- 配置 -----
    private ConfigEntry<float> _scanInterval;
    /// <summary>
    /// Only matters while the panel is open, because Update drives timed scans only when _showPanel
    /// is set.
    /// </summary>
    private ConfigEntry<bool> _autoScan;
    private ConfigEntry<KeyboardShortcut> _toggleKey;
    private ConfigEntry<KeyboardShortcut> _rescanKey;
    private ConfigEntry<KeyboardShortcut> _panelKey;
    /// <summary>
    /// Read only in AddCategory, which clamps it to at least 10, so the height is fixed when the
    /// renderers are created in Awake.
    /// </summary>
    private ConfigEntry<float> _beaconHeight;
    /// <summary>
    /// Affects only EnsureRoots, which feeds the name walk in ScanItemCategory; component and Item
    /// scans still cover the whole scene. Because EnsureRoots caches per map, a change takes effect
    /// on the next map unless the cached root list is empty.
    /// </summary>
    private ConfigEntry<bool> _swampOnly;
    private ConfigEntry<bool> _gloomOnly;
    /// <summary>
    /// When on, ScanBelltower adds active JesterBells on every scan, including scans that reuse the
    /// cached bell results.
    /// </summary>
    private ConfigEntry<bool> _includeJesterBells;
    /// <summary>
    /// Read on each scan as the Cluster merge distance and as the distance under which a
    /// JesterBells point counts as a duplicate.
    /// </summary>
    private ConfigEntry<float> _clusterRadius;
    /// <summary>
    /// Gates TryExportLuggageReport; the luggage log signature is still updated when this is off.
    /// </summary>
    private ConfigEntry<bool> _luggageExport;
    private ConfigEntry<bool> _todayExport;

    /// <summary>
    /// Gates the per-category hotkeys, timed scanning and all drawing in OnGUI; toggled by
    /// PanelKey.
    /// </summary>
    private bool _showPanel;
    /// <summary>
    /// Time.time of the next automatic scan; moved forward only when a timed scan runs.
    /// </summary>
    private float _nextScanTime;
    /// <summary>
    /// Set by the rescan key just before ScanNow so that scan's RefreshTodayDetail forces an
    /// export; ScanNow clears it on both the in-map and not-in-map paths.
    /// </summary>
    private bool _manualRescan;

    // ----- 分类 -----
    private readonly List<Category> _categories = new List<Category>();
    /// <summary>
    /// Kept so ScanNow can compare references and send the belltower, capybara and luggage
    /// categories to their own scanners.
    /// </summary>
    private Category _mandrake;
    private Category _bug;
    private Category _beehive;
    private Category _capybara;
    private Category _belltower;
    private Category _luggage;

    // ----- 缓存（跨分类共享扫描结果，避免重复 FindObjectsOfType）-----
    private readonly List<GameObject> _roots = new List<GameObject>();
    /// <summary>
    /// Scratch buffer filled by GetComponentsInChildren in several scanners; each user clears it
    /// first, so it cannot be shared across nested calls.
    /// </summary>
    private readonly List<Transform> _tmpTransforms = new List<Transform>();
    /// <summary>
    /// Character transforms rebuilt on every scan; IsExcluded drops any target under one of them.
    /// </summary>
    private readonly List<Transform> _excludeChars = new List<Transform>();
    /// <summary>
    /// MapHandler that _roots was built for; compared by reference so a new map instance rebuilds
    /// the roots.
    /// </summary>
    private MapHandler _cachedMap;
    /// <summary>
    /// Holds all BeaconRenderer components and survives scene loads; every scanner skips transforms
    /// whose root is this object so beacons never match themselves.
    /// </summary>
    private GameObject _root;

    // 钟塔缓存（含 JesterBells）
    private readonly List<Vector3> _bellCachePos = new List<Vector3>();
    /// <summary>
    /// Names parallel to _bellCachePos; both are filled only together.
    /// </summary>
    private readonly List<string> _bellCacheNames = new List<string>();
    private MapHandler _bellScanMap;
    /// <summary>
    /// Becomes true only when a first scan finds at least one bell, so an empty result is searched
    /// again on every later scan of the same map.
    /// </summary>
    private bool _bellCacheValid;
    /// <summary>
    /// Limits the no-gloom-segment message to once per map; reset with the bell cache.
    /// </summary>
    private bool _bellNoGloomLogged;

    // 卡皮巴拉：地标排除（方山假绿洲 Mirage）
    private List<string> _capyExcludeKeys = new List<string>();
    /// <summary>
    /// Resolved by reflection in BindCapybaraConfig; when null, only the keyword check in
    /// IsMirageFake applies and CollectMirageData leaves its lists empty.
    /// </summary>
    private Type _mirageType;
    /// <summary>
    /// Public objectsToHide field of the Mirage type, read as a GameObject array in
    /// CollectMirageData.
    /// </summary>
    private FieldInfo _mirageHideField;
    /// <summary>
    /// Map the capybara log state belongs to; a different map resets _mirageLogged so the summary
    /// is logged again.
    /// </summary>
    private MapHandler _capyLogMap;

    /// <summary>
    /// Mirage count at the last capybara log; -1 forces the next log. The summary repeats only when
    /// this count or the map changes.
    /// </summary>
    private int _mirageLogged = -1;
    // Mirage 组件上 objectsToHide 引用的假道具——用来识别并排除
    private readonly List<Transform> _mirageHidden = new List<Transform>();
    // 场景里的 Mirage 组件本体
    private readonly List<Transform> _mirageComps = new List<Transform>();

    // 小丑行李缓存
    private readonly List<LuggageHit> _clownHits = new List<LuggageHit>();
    private string _luggageSummary = "";   // 例 "第1段·海岸、第7段·熔炉×2"
    private string _luggageSig = "";       // 结果签名，变化时才导出
    private string _luggageLogSig = "";    // 日志签名，变化时才写日志
    /// <summary>
    /// Number of clown luggage hits whose IsOpen read true in the last ScanLuggage; shown on the
    /// panel when above zero.
    /// </summary>
    private int _luggageOpenedCount;
    private string _mapSortingCn = "";     // 中文山峰排序
    private string _mapSortingEn = "";     // 英文山峰排序：Shore>Tropics>...（报告同时提供）
    /// <summary>
    /// Number of names appended to the sorting strings in RefreshMapSorting; shown on the panel as
    /// the segment count.
    /// </summary>
    private int _mapSegCount;
    /// <summary>
    /// Filled by EnsureClimb from progress point titles passed through BiomeEn; an unrecognized
    /// non-empty title is kept as it is, trimmed.
    /// </summary>
    private readonly List<string> _climbNames = new List<string>();   // 今日山峰顺序（规范英文名）
    /// <summary>
    /// Last MountainProgressHandler found by EnsureClimb; only EnsureClimb reads it.
    /// </summary>
    private MountainProgressHandler _mph;
    /// <summary>
    /// Map that _climbNames was loaded for; a different map forces a reload.
    /// </summary>
    private MapHandler _mphMap;
    /// <summary>
    /// True only after at least one climb name was read for _mphMap; while false, EnsureClimb
    /// retries on every scan.
    /// </summary>
    private bool _climbLoaded;
    /// <summary>
    /// True when the climb list and OrderedSegments have the same length, so position i in one can
    /// be taken as position i in the other for luggage labels.
    /// </summary>
    private bool _climbOrderAligned;
    /// <summary>
    /// Makes sure the length-mismatch warning is logged once per luggage session; cleared by
    /// ResetLuggageSession.
    /// </summary>
    private bool _climbAlignWarned;

    // 今日地图详情：每段的 biome + 具体变体
    private readonly List<TodaySeg> _today = new List<TodaySeg>();
    /// <summary>
    /// Scene name plus the climb names joined with "&gt;"; a change rebuilds _today.
    /// </summary>
    private string _todayMapSig = "";      // 地图签名（场景|今日序列）
    private string _todayDetailCn = "";    // 例 "海岸(蛇岩)，雨林(巨柱)，…"
    private string _todayExportSig = "";
    /// <summary>
    /// Same length test as _climbOrderAligned, but set in RebuildToday; the detail string and
    /// variant suffixes are produced only when it is true.
    /// </summary>
    private bool _todayAligned;

    /// <summary>
    /// One entry per climb step when aligned, else per ordered segment; RefreshTodayDetail fills
    /// the variant fields once the segment can be resolved.
    /// </summary>
    private class TodaySeg
    {
        public bool Done;        // 已定（变体已解析或段父已激活）
        public int Index = -1;   // 第几段（0 起）
        public string Canon = "";  // "Shore"|"Mesa"|"Roots"|"Tropics"|...
        public int Biome = -1;   // Biome.BiomeType 的 int
        public string VariantEn = "";  // 引擎 GameObject.name
        public string VariantCn = "";  // 中文（内置表；缺则留英文）
    }

    /// <summary>
    /// One clown luggage found in a scan, together with the segment it was assigned to and its
    /// label.
    /// </summary>
    private class LuggageHit
    {
        /// <summary>
        /// World position read from GetTransform, or from the GameObject's transform when that
        /// returns null.
        /// </summary>
        public Vector3 Pos;
        /// <summary>
        /// Stays false when reading IsOpen throws.
        /// </summary>
        public bool Open;
        /// <summary>
        /// Index into the OrderedSegments list, not a climb position; used for sorting, grouping
        /// and the result signature.
        /// </summary>
        public int SegIdx = -1;
        /// <summary>
        /// Text like "第3段·雪山(冰刺)": the displayed segment number, a Chinese biome name and an
        /// optional variant suffix.
        /// </summary>
        public string SegLabel = "";
    }

    // 已知变体名
    private static readonly HashSet<string> MesaKnownVariants = new HashSet<string>
    {
        "ScorpionsHell", "CactusHell", "CactusForest", "DynamiteHell", "TornadoHell", "TumblerHell"
    };
    /// <summary>
    /// Compared against names after CleanVariant, so a Roots object name must clean to one of these
    /// exact strings to win priority.
    /// </summary>
    private static readonly HashSet<string> RootsKnownVariants = new HashSet<string>
    {
        "CaveMania", "DeepWater", "BombBeetle", "DeepWoods", "Clearcut"
    };
    // Roots 变体名里携带的结构词（清洗时去掉）
    private static readonly HashSet<string> RootsStructuralNames = new HashSet<string>
    {
        "Redwoods", "Redwood", "Variant"
    };

    /// <summary>
    /// Keyed by biome int and then by the cleaned variant name; keys must match CleanVariant's
    /// output, or LocalizeVariant returns the English name unchanged.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, string>> VariantCnMap = new Dictionary<int, Dictionary<string, string>>
    {
        [(int)Biome.BiomeType.Shore] = new Dictionary<string, string>
        {
            { "Default", "默认" }, { "SnakeBeach", "蛇岩" }, { "RedBeach", "赤沙" }, { "BlueBeach", "蓝沙" },
            { "JellyHell", "水母地狱" }, { "BlackSand", "黑沙" }
        },
        [(int)Biome.BiomeType.Tropics] = new Dictionary<string, string>
        {
            { "Default", "默认" }, { "Lava", "熔岩管" }, { "Pillars", "巨柱" }, { "Thorny", "巨棘藤" },
            { "Bombs", "爆菇" }, { "Ivy", "紫毒藤" }, { "SkyJungle", "浮岛" }
        },
        [(int)Biome.BiomeType.Alpine] = new Dictionary<string, string>
        {
            { "Default", "默认" }, { "Lava", "熔岩管" }, { "Spiky", "冰刺" }, { "GeyserHell", "间歇泉地狱" }
        },
        [(int)Biome.BiomeType.Mesa] = new Dictionary<string, string>
        {
            { "Default", "默认" }, { "ScorpionsHell", "毒蝎地狱" }, { "CactusHell", "峭壁仙人掌地狱" },
            { "CactusForest", "高原仙人掌林" }, { "DynamiteHell", "炸药地狱" }, { "TornadoHell", "龙卷风地狱" }, { "TumblerHell", "风滚草地狱" }
        },
        [(int)Biome.BiomeType.Roots] = new Dictionary<string, string>
        {
            { "Default", "默认" }, { "CaveMania", "洞窟丛生" }, { "DeepWater", "赤水孢泽" },
            { "BombBeetle", "爆菇甲虫" }, { "DeepWoods", "幽深密林" }, { "Clearcut", "皆伐菌原" }
        },
    };

    /// <summary>
    /// Per-category settings and results; LivePos and LiveNames are rewritten on every scan and
    /// copied to Live by AssignRenderers.
    /// </summary>
    private class Category
    {
        /// <summary>
        /// One-based index that picks the default hotkey in DefaultCategoryKey and the CategoryKeyN
        /// config key name.
        /// </summary>
        public int Index;
        public string ConfigName;       // 配置键名（字母）
        public string DisplayName;      // 面板显示名
        public string WorldLabel;       // 光柱头顶小字
        public ConfigEntry<bool> Show;
        public ConfigEntry<KeyboardShortcut> ToggleKeyEntry;
        /// <summary>
        /// Renderer component on _root; its enabled flag follows Show, and its targets are replaced
        /// on each scan.
        /// </summary>
        public BeaconRenderer Live;
        /// <summary>
        /// Lower-cased by SplitList; matched as substrings of lower-cased object names by
        /// MatchKeys.
        /// </summary>
        public List<string> Keywords;
        public Type MarkerType;         // 用 Resources.FindObjectsOfTypeAll(MarkerType) 找
        public bool ItemScan;           // 还要扫描 Item 物体名
        /// <summary>
        /// Parallel lists: LiveNames[i] names the point at LivePos[i], as Cluster produces them.
        /// </summary>
        public readonly List<Vector3> LivePos = new List<Vector3>();
        public readonly List<string> LiveNames = new List<string>();
    }

    // ================== 卡皮巴拉 =====================

    internal void BindCapybaraConfig()
    {
        // Default "mirage"; SplitList lower-cases and trims, and an empty setting gives an empty
        // list that MatchKeys never matches.
        _capyExcludeKeys = SplitList(Config.Bind("Scan", "CapybaraExcludeFilter", "mirage", "卡皮巴拉地标排除关键词（方山的假绿洲带 Mirage），逗号分隔").Value);
        // Looks up the game's Mirage class by assembly-qualified name; Type.GetType returns null
        // when it is not found, which turns off the component-based fake checks.
        try { _mirageType = Type.GetType("Mirage, Assembly-CSharp"); } catch { _mirageType = null; }
        try { _mirageHideField = _mirageType != null ? _mirageType.GetField("objectsToHide") : null; } catch { _mirageHideField = null; }
    }

    /// <summary>卡皮巴拉：按组件类型收真卡皮巴拉，另在 Alpine/Mesa 段按关键词收地标；
    /// 排除 Mirage 假道具，段内已有真卡皮巴拉时压制该段地标。</summary>
    private void ScanCapybara(Category cat, MapHandler map)
    {
        // Real capybaras and landmarks go into separate lists first, because a landmark can only
        // be dropped after all real capybaras are known.
        var srcPos = new List<Vector3>();
        var srcNames = new List<string>();
        var realCapys = new List<Transform>();
        var landmarks = new List<Tuple<Transform, Vector3, string>>();
        var segRoots = new List<GameObject>();

        // Only Alpine and Mesa segment parents are searched for landmark names; a failed biome
        // read just leaves that segment out.
        if (map.segments != null)
        {
            foreach (var seg in map.segments)
            {
                if (seg == null || seg.segmentParent == null) continue;
                bool keep = false;
                try
                {
                    keep = seg.biome == Biome.BiomeType.Alpine || seg.biome == Biome.BiomeType.Mesa;
                }
                catch { }
                if (keep) segRoots.Add(seg.segmentParent);
            }
        }

        // Must run before any IsMirageFake call in this scan, because it refills _mirageHidden and
        // _mirageComps.
        CollectMirageData();

        int inactive = 0;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets; the scene
            // validity check below removes assets.
            UnityEngine.Object[] objs = Resources.FindObjectsOfTypeAll(typeof(Capybara));
            if (objs != null)
            {
                foreach (var o in objs)
                {
                    var comp = o as Component;
                    if (comp == null || comp.gameObject == null) continue;
                    if (!comp.gameObject.scene.IsValid()) continue;
                    // Inactive capybara components are counted only for the log and never become
                    // targets.
                    if (!comp.gameObject.activeInHierarchy)
                    {
                        inactive++;
                        continue;
                    }
                    if (IsExcluded(comp.transform) || IsMirageFake(comp.transform)) continue;
                    srcPos.Add(comp.transform.position);
                    srcNames.Add("Capybara (" + comp.gameObject.name + ")");
                    realCapys.Add(comp.transform);
                }
            }
        }
        catch (Exception e) { Logger.LogWarning("[PEAKFinder] 卡皮巴拉组件扫描失败: " + e.Message); }

        // Kept only for the log and capped at 12 names so the message stays short.
        var rejected = new List<string>();
        foreach (var root in segRoots)
        {
            if (root == null) continue;
            _tmpTransforms.Clear();
            root.GetComponentsInChildren<Transform>(true, _tmpTransforms);
            foreach (var t in _tmpTransforms)
            {
                if (t == null || t.gameObject == null) continue;
                // Skips the plugin's own beacon hierarchy.
                if (_root != null && t.root == _root.transform) continue;

                string lower = t.name.ToLowerInvariant();
                if (!MatchKeys(lower, cat.Keywords)) continue;

                // Checked in this order: any name containing capybara is taken as an anchor (real
                // capybaras come from the component scan above), then spawn, LOD and inactive
                // objects; the Mirage walk runs last and only when nothing else rejected the name.
                string reason = null;
                if (lower.Contains("capybara")) reason = "capybara锚点";
                else if (lower.Contains("spawner") || lower.Contains("spawn")) reason = "生成锚点";
                else if (lower.Contains("autolod") || lower.Contains("_lod")) reason = "LOD代理";
                else if (!t.gameObject.activeInHierarchy) reason = "禁用";
                if (reason == null && IsMirageFake(t)) reason = "Mirage幻影";

                if (reason != null)
                {
                    if (rejected.Count < 12) rejected.Add(t.name + "(" + reason + ")");
                }
                else
                {
                    landmarks.Add(Tuple.Create(t, t.position, "地标 (" + t.name + ")"));
                }
            }
        }

        // A landmark is dropped when a real capybara sits under the same Alpine/Mesa parent.
        // Example: a Mesa segment holds a Capybara and an object named "Oasis" while an Alpine
        // segment holds only "HotSpring": the oasis is suppressed (suppressed = 1) and the hot
        // spring is kept.
        int suppressed = 0;
        if (landmarks.Count > 0)
        {
            var segsWithCapy = new HashSet<GameObject>();
            foreach (var c in realCapys)
            {
                // Returns null for capybaras outside the Alpine/Mesa parents, so those never
                // suppress a landmark.
                var segRoot = FindSegmentRoot(c, segRoots);
                if (segRoot != null) segsWithCapy.Add(segRoot);
            }
            foreach (var lm in landmarks)
            {
                var segRoot = FindSegmentRoot(lm.Item1, segRoots);
                if (segRoot != null && segsWithCapy.Contains(segRoot))
                {
                    suppressed++;
                    continue;
                }
                srcPos.Add(lm.Item2);
                srcNames.Add(lm.Item3);
            }
        }

        // Real capybaras and kept landmarks are clustered together, so a landmark within the
        // radius of another point becomes one beacon at the higher of the two.
        Cluster(srcPos, srcNames, cat.LivePos, cat.LiveNames, _clusterRadius.Value);

        if (_capyLogMap != map)
        {
            _capyLogMap = map;
            _mirageLogged = -1;
        }
        // Logs only when the Mirage component count differs from the last logged value, so the
        // message does not repeat on every timed scan.
        if (_mirageLogged != _mirageComps.Count)
        {
            _mirageLogged = _mirageComps.Count;
            Logger.LogInfo("[PEAKFinder] 卡皮巴拉：Alpine/Mesa 段根 " + segRoots.Count + " 个，Mirage " + _mirageComps.Count
                + " 个（引用假道具 " + _mirageHidden.Count + " 个），跳过禁用组件实例 " + inactive
                + (suppressed > 0 ? "；地标压制 " + suppressed + " 个（段内有真卡皮巴拉）" : "")
                + (rejected.Count > 0 ? "；地标排除: " + string.Join(", ", rejected.ToArray()) : "；无地标排除"));
        }
    }

    /// <summary>
    /// Rebuilds the Mirage component list and the transforms each one names in objectsToHide; both
    /// lists are cleared first, so they reflect only the current scene.
    /// </summary>
    private void CollectMirageData()
    {
        _mirageHidden.Clear();
        _mirageComps.Clear();
        if (_mirageType == null) return;
        try
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(_mirageType))
            {
                var comp = o as Component;
                if (comp == null || comp.gameObject == null) continue;
                if (!comp.gameObject.scene.IsValid()) continue;
                _mirageComps.Add(comp.transform);
                if (_mirageHideField == null) continue;
                // A field value that is not a GameObject array gives null and is skipped.
                var hidden = _mirageHideField.GetValue(comp) as GameObject[];
                if (hidden == null) continue;
                foreach (var h in hidden)
                {
                    if (h != null) _mirageHidden.Add(h.transform);
                }
            }
        }
        catch (Exception e) { Logger.LogWarning("[PEAKFinder] Mirage 收集失败: " + e.Message); }
    }

    /// <summary>是否属于方山假绿洲：祖先名字命中排除词 / 祖先或子树带 Mirage / 与 Mirage 引用的假道具互为父子。</summary>
    private bool IsMirageFake(Transform t)
    {
        // Walks t and up to 19 ancestors, returning true on a name containing an exclude keyword
        // or a Mirage component.
        var p = t;
        for (int depth = 0; p != null && p.gameObject != null && depth < 20; p = p.parent, depth++)
        {
            if (MatchKeys(p.name.ToLowerInvariant(), _capyExcludeKeys)) return true;
            if (_mirageType != null && HasComp(p.gameObject, _mirageType)) return true;
        }
        if (_mirageType == null) return false;
        // GetComponentsInChildren includes t itself, so this covers a Mirage on t and anywhere
        // below it.
        if (t != null && t.gameObject != null && HasCompInChildren(t.gameObject, _mirageType)) return true;
        foreach (var h in _mirageHidden)
        {
            if (h == null) continue;
            // A fake counts whether t is the hidden object, lies under it, or contains it.
            // Example: a mesh child of a hidden prop matches through IsDescendant(t, h), and a
            // wrapper holding the prop matches through IsDescendant(h, t).
            if (t == h || IsDescendant(t, h) || IsDescendant(h, t)) return true;
        }
        return false;
    }

    /// <summary>
    /// A failed GetComponent is treated as no component.
    /// </summary>
    private static bool HasComp(GameObject go, Type type)
    {
        try { return go.GetComponent(type) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Returns the nearest ancestor of t, t included, that is one of roots; null when none is found
    /// or either argument is null.
    /// </summary>
    private static GameObject FindSegmentRoot(Transform t, List<GameObject> roots)
    {
        if (t == null || roots == null) return null;
        for (var p = t; p != null; p = p.parent)
        {
            foreach (var r in roots)
            {
                if (r != null && p == r.transform) return r;
            }
        }
        return null;
    }

    /// <summary>
    /// includeInactive is true, so inactive children with the component still count.
    /// </summary>
    private static bool HasCompInChildren(GameObject go, Type type)
    {
        try
        {
            var comps = go.GetComponentsInChildren(type, true);
            return comps != null && comps.Length != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Config entries are bound before AddCategory, which reads _beaconHeight, and _root must exist
    /// before AddCategory adds renderer components to it.
    /// </summary>
    private void Awake()
    {
        _scanInterval = Config.Bind("General", "ScanInterval", 5.0f, "扫描间隔（秒）");
        _autoScan = Config.Bind("General", "AutoScan", true, "是否自动定时扫描（关掉后只用手动重扫）");
        _toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F7), "开关全部光柱");
        // The default shortcut is F1 with LeftControl as the modifier.
        _rescanKey = Config.Bind("General", "RescanKey", new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), "立即重新扫描");
        _panelKey = Config.Bind("General", "PanelKey", new KeyboardShortcut(KeyCode.F1), "开关左上角信息面板（关闭后停止自动扫描，再次打开立即扫描）");
        _beaconHeight = Config.Bind("Visual", "BeaconHeight", 150.0f, "实刷光柱高度");
        _swampOnly = Config.Bind("Scan", "SwampOnly", false, "道具类层级兜底只扫描雾沼(Swamp)段（生物群系 8）");
        // When no Swamp segment exists and this is off, ScanBelltower searches all active
        // transforms in the scene.
        _gloomOnly = Config.Bind("Scan", "GloomOnly", true, "钟塔只扫描雾沼(Gloom/Swamp)段（找不到雾沼段时回退全图）");
        _includeJesterBells = Config.Bind("Scan", "IncludeJesterBells", true, "把雾沼段里的 JesterBells 也算作钟");
        _clusterRadius = Config.Bind("Scan", "ClusterRadius", 50.0f, "同一目标的归类半径");
        BindLuggageConfig();

        BindCapybaraConfig();

        BindTodayConfig();

        // One persistent host for all category renderers; OnSceneLoaded clears their targets
        // instead of destroying them.
        _root = new GameObject("PEAKFinderBeacons");
        DontDestroyOnLoad(_root);

        // 分类注册顺序 = 面板显示顺序；默认键 5·6·7·8·9·0
        _mandrake = AddCategory(1, "Mandrake", "曼德拉草", "曼德拉",
            true, "#00FF00FF", new Color(0f, 1f, 0f),
            "MandrakeNameFilter", "mandrake",
            typeof(Mandrake), true);

        // The default keywords include the broad "worm", which matches any name containing it,
        // beyond the EarlyWorm component scan.
        _bug = AddCategory(2, "Bug", "雾沼虫", "雾沼虫",
            true, "#00A0FFFF", new Color(0f, 0.63f, 1f),
            "BugNameFilter", "earlyworm,worm",
            typeof(EarlyWorm), true);

        // 既搜蜂巢（类型+物品名），也搜蜂蜜道具
        _beehive = AddCategory(3, "Beehive", "蜂巢·蜂蜜", "蜂巢",
            true, "#B026FFFF", new Color(0.69f, 0.15f, 1f),
            "BeehiveNameFilter", "beehive,honey,honeycomb",
            typeof(Beehive), true);

        // 卡皮巴拉：按组件类型找，另扫 Alpine/Mesa 段的地标关键词；排除方山假绿洲（Mirage）
        _capybara = AddCategory(4, "Capybara", "卡皮巴拉", "卡皮巴拉",
            true, "#FF8C00FF", new Color(1f, 0.55f, 0f),
            "CapybaraNameFilter", "oasis,hotspring,spring",
            typeof(Capybara), false);

        // With no marker type and no item scan, belltowers are found only by name, in
        // ScanBelltower.
        _belltower = AddCategory(5, "Belltower", "钟塔", "钟塔",
            true, "#FFCC00FF", new Color(1f, 0.8f, 0f),
            "BelltowerNameFilter", "bell,tower,belfry",
            null, false);

        // 小丑行李：扫描 Luggage，名字里带 clown 的才算
        _luggage = AddCategory(6, "Luggage", "小丑行李", "小丑行李",
            true, "#FF0033FF", new Color(1f, 0f, 0.2f),
            "LuggageNameFilter", "clown",
            null, false);

        // Only the main keys appear in this message because KeyText leaves out modifiers.
        Logger.LogInfo("[PEAKFinder] v3.2.1 loaded. " + KeyText(_toggleKey) + "=全开/关, " + KeyText(_rescanKey) + "=重扫, " + KeyText(_panelKey) + "=面板, 面板开启时数字 5-0 切分类（5曼德拉 6雾沼虫 7蜂巢 8卡皮巴拉 9钟塔 0小丑行李）");

        // 换图时清空结果
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// Removes the handler from the static sceneLoaded event, which otherwise keeps a reference to
    /// this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>
    /// Additive loads keep the current results; a single-mode load clears all category points and
    /// renderer targets. The per-map caches are not reset here; they are keyed on the MapHandler
    /// reference and rebuild when it changes.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return;
        foreach (var c in _categories)
        {
            c.LivePos.Clear();
            c.LiveNames.Clear();
        }
        ClearRenderers();
    }

    /// <summary>
    /// Binds four config entries per category and creates its renderer. The color entry is read
    /// only here, so a color change takes effect on the next load.
    /// </summary>
    private Category AddCategory(int index, string configName, string display, string worldLabel,
        bool showDefault, string colorHexDefault, Color fallbackColor,
        string filterKey, string filterDefault, Type markerType, bool itemScan)
    {
        var cat = new Category
        {
            Index = index,
            ConfigName = configName,
            DisplayName = display,
            WorldLabel = worldLabel,
            MarkerType = markerType,
            ItemScan = itemScan,
        };

        cat.Show = Config.Bind("Visual", "Show" + configName + "Beacons", showDefault, "是否显示" + display + "光柱");
        var colorEntry = Config.Bind("Visual", configName + "ColorHex", colorHexDefault,
            display + "光柱颜色（HEX RRGGBBAA）");
        cat.Keywords = SplitList(Config.Bind("Scan", filterKey, filterDefault, "按名字匹配" + display + "的关键词，逗号分隔").Value);
        // Key names run CategoryKey1 to CategoryKey6, and the defaults come from
        // DefaultCategoryKey(index).
        cat.ToggleKeyEntry = Config.Bind("General", "CategoryKey" + index, new KeyboardShortcut(DefaultCategoryKey(index)), "面板开启时：切换" + display + "显示");

        // 实时渲染器：每个分类一个，颜色来自配置
        cat.Live = _root.AddComponent<BeaconRenderer>();
        // Falls back to fallbackColor when the hex text is too short or not valid hex.
        cat.Live.color = ParseHexColor(colorEntry.Value, fallbackColor);
        cat.Live.height = Mathf.Max(10f, _beaconHeight.Value);
        cat.Live.enabled = cat.Show.Value;

        // Registration order is the panel order and the order ScanNow scans in.
        _categories.Add(cat);
        return cat;
    }

    /// <summary>
    /// Hotkeys are checked first, and the timed scan runs last in the frame.
    /// </summary>
    private void Update()
    {
        try
        {
            if (_toggleKey.Value.IsDown())
            {
                ToggleAllCategories();
            }
            if (_rescanKey.Value.IsDown())
            {
                // The rescan key works even when the panel is closed, and the flag makes this scan
                // force the today-detail export.
                _manualRescan = true;
                ScanNow();
            }
            if (_panelKey.Value.IsDown())
            {
                // Opening the panel scans at once. Closing it stops timed scans but keeps the
                // current beacons, since renderer targets are not cleared.
                _showPanel = !_showPanel;
                if (_showPanel)
                {
                    Logger.LogInfo("[PEAKFinder] 面板开启，开始扫描");
                    ScanNow();
                }
                else
                {
                    Logger.LogInfo("[PEAKFinder] 面板关闭，停止自动扫描");
                }
            }

            // 面板开启时才响应数字 5-0（关闭时让按键回落到游戏原本用途）
            if (_showPanel)
            {
                foreach (var c in _categories)
                {
                    // Per-category keys are read only while the panel is open, so the number keys
                    // reach the game otherwise.
                    if (c.ToggleKeyEntry.Value.IsDown()) SetCategoryShow(c, !c.Show.Value);
                }
            }

            // 只在面板开启时才驱动扫描（关闭时零开销、不扫描）
            if (_showPanel && _autoScan.Value && Time.time >= _nextScanTime)
            {
                // The interval is clamped to at least 0.5 s; a configured 0.1 still gives one
                // timed scan every 0.5 s.
                _nextScanTime = Time.time + Mathf.Max(0.5f, _scanInterval.Value);
                ScanNow();
            }
        }
        catch (Exception e) { Logger.LogError("[PEAKFinder] Update error: " + e); }
    }

    /// <summary>
    /// Writes the config entry and the renderer's enabled flag. Turning a category on shows no
    /// beacons until the next scan, because ScanNow skips hidden categories (except luggage) and
    /// AssignRenderers gives them no targets.
    /// </summary>
    private void SetCategoryShow(Category cat, bool on)
    {
        cat.Show.Value = on;
        if (cat.Live != null) cat.Live.enabled = on;
        Logger.LogInfo("[PEAKFinder] " + cat.DisplayName + "：" + (on ? "开" : "关"));
    }

    private void ToggleAllCategories()
    {
        // If any category is on, all are turned off; only when every one is off are all turned on.
        // Example: two of six on gives all off.
        bool anyOn = _categories.Any(c => c.Show.Value);
        foreach (var c in _categories) SetCategoryShow(c, !anyOn);
    }

    private void ScanNow()
    {
        try
        {
            // 用 MapHandler 同款接口判断“真的进了图”，避免大厅场景里的残留 Item 误刷
            var mh = FindObjectOfType<MapHandler>();
            // Requires a MapHandler object plus both static ready flags, so a lobby scene with
            // leftover items yields no beacons.
            if (mh == null || !MapHandler.Exists || !MapHandler.ExistsAndInitialized)
            {
                _status = "未进入地图（请先进入每日远征）";
                _mapName = "";
                // Clears luggage signatures and sorting strings so that entering a map again logs
                // and exports afresh.
                ResetLuggageSession();
                RefreshTodayDetail(null, false);
                _manualRescan = false;
                foreach (var c in _categories)
                {
                    c.LivePos.Clear();
                    c.LiveNames.Clear();
                }
                ClearRenderers();
                return;
            }

            _mapName = mh.gameObject.scene.name;

            // Calls EnsureClimb, which must run before RefreshTodayDetail uses _climbNames for its
            // signature and before ScanLuggage checks alignment.
            RefreshMapSorting(mh);

            // Both must run before the scanners, because ScanItemCategory walks _roots and
            // IsExcluded reads _excludeChars.
            EnsureRoots(mh);
            BuildExcludeChars();

            // Passes the manual flag on and clears it at once, so only this scan forces an export.
            RefreshTodayDetail(mh, _manualRescan);
            _manualRescan = false;

            foreach (var cat in _categories)
            {
                cat.LivePos.Clear();
                cat.LiveNames.Clear();

                // Luggage is scanned even when its category is hidden so the summary, log and
                // export stay current; AssignRenderers still hides its beacons.
                if (cat == _luggage)
                {
                    // 行李：不受分类开关约束（随时扫描），另有自己的导出逻辑
                    ScanLuggage(cat, mh);
                }
                else if (cat.Show.Value)
                {
                    if (cat == _belltower)
                    {
                        ScanBelltower(cat, mh);
                    }
                    else if (cat == _capybara)
                    {
                        ScanCapybara(cat, mh);
                    }
                    else
                    {
                        ScanItemCategory(cat);
                    }
                }
            }

            // Renderers take the new points before the status text and logs are built from the
            // same LivePos lists.
            AssignRenderers();
            UpdateStatus();
            // Writes one log line per match on every scan.
            LogMatches();
        }
        catch (Exception e) { Logger.LogError("[PEAKFinder] Scan error: " + e); }
    }

    /// <summary>只缓存一次地图段 parent（地图没换就不重扫）。
    /// SwampOnly 模式下只保留雾沼段。</summary>
    private void EnsureRoots(MapHandler map)
    {
        // Reuses the cached roots only for the same map instance with a non-empty list, so a map
        // that gave no roots is rebuilt on each scan.
        if (ReferenceEquals(_cachedMap, map) && _roots.Count > 0) return;
        _cachedMap = map;
        _roots.Clear();
        if (map.segments == null) return;
        foreach (var seg in map.segments)
        {
            if (seg == null) continue;
            // Swamp is the gloom biome, the one FindGloomSegmentRoot looks for.
            bool keep = !_swampOnly.Value || seg.biome == Biome.BiomeType.Swamp;
            // Segments sharing a parent object add it once, so the name walk does not see its
            // children twice.
            if (keep && seg.segmentParent != null && !_roots.Contains(seg.segmentParent))
            {
                _roots.Add(seg.segmentParent);
            }
        }
    }

    /// <summary>构建 Character 排除清单（角色身上/手里的物品不算）。</summary>
    private void BuildExcludeChars()
    {
        _excludeChars.Clear();
        // Rebuilt on every scan; FindObjectsOfTypeAll also returns inactive characters, so their
        // held items are excluded too.
        var chars = Resources.FindObjectsOfTypeAll<Character>();
        if (chars == null) return;
        foreach (var c in chars)
        {
            if (c != null) _excludeChars.Add(c.transform);
        }
    }

    /// <summary>按分类配置扫描：type + name 二合一（曼德拉/雾沼虫/蜂巢都走这里）。</summary>
    private void ScanItemCategory(Category cat)
    {
        // Up to three sources feed one candidate list: component type, Item names, and transform
        // names under the segment roots. One object can be found more than once, and Cluster
        // merges such copies into a single point.
        var srcPos = new List<Vector3>();
        var srcNames = new List<string>();

        if (cat.MarkerType != null) AddComponentTargets(cat, srcPos, srcNames);
        if (cat.ItemScan) AddItemTargets(cat, srcPos, srcNames);

        // This name walk skips only the beacon root and spawn names; it does not call IsExcluded,
        // so items held by characters can match here.
        foreach (var root in _roots)
        {
            if (root == null) continue;
            _tmpTransforms.Clear();
            root.GetComponentsInChildren<Transform>(true, _tmpTransforms);
            foreach (var t in _tmpTransforms)
            {
                if (t == null) continue;
                if (_root != null && t.root == _root.transform) continue;

                string lower = t.name.ToLowerInvariant();
                if (!MatchKeys(lower, cat.Keywords)) continue;
                // Any name containing "spawn" is dropped, which also covers "spawner", so spawn
                // markers with a matching name are not counted.
                if (lower.Contains("spawner") || lower.Contains("spawn")) continue;

                srcPos.Add(t.position);
                srcNames.Add(t.name);
            }
        }

        Cluster(srcPos, srcNames, cat.LivePos, cat.LiveNames, _clusterRadius.Value);
    }

    /// <summary>钟塔专用：只扫雾沼段 + 按关键词匹配 + 拼入 JesterBells 并去重。</summary>
    private void ScanBelltower(Category cat, MapHandler map)
    {
        // A new map clears the bell cache and the no-gloom log flag.
        if (!ReferenceEquals(_bellScanMap, map))
        {
            _bellScanMap = map;
            _bellCacheValid = false;
            _bellNoGloomLogged = false;
            _bellCachePos.Clear();
            _bellCacheNames.Clear();
        }

        var gloomRoot = FindGloomSegmentRoot(map);
        // With GloomOnly on and no Swamp segment, the category is left empty and no JesterBells
        // are added.
        if (gloomRoot == null && _gloomOnly.Value)
        {
            if (!_bellNoGloomLogged)
            {
                _bellNoGloomLogged = true;
                Logger.LogInfo("[PEAKFinder] 钟塔：本图无雾沼段，跳过扫描（数量应为 0）");
            }
            cat.LivePos.Clear();
            cat.LiveNames.Clear();
            return;
        }

        // Later scans of the same map reuse the cached cluster instead of walking the tree again.
        if (_bellCacheValid)
        {
            cat.LivePos.Clear();
            cat.LiveNames.Clear();
            cat.LivePos.AddRange(_bellCachePos);
            cat.LiveNames.AddRange(_bellCacheNames);
        }
        else
        {
            // 首次扫描：按关键词遍历 transform 树
            var srcPos = new List<Vector3>();
            var srcNames = new List<string>();

            // The gloom subtree walk includes inactive transforms and does not skip the beacon
            // root.
            if (gloomRoot != null && _gloomOnly.Value)
            {
                _tmpTransforms.Clear();
                gloomRoot.GetComponentsInChildren<Transform>(true, _tmpTransforms);
                foreach (var t in _tmpTransforms)
                {
                    if (t == null) continue;
                    var name = t.name.ToLowerInvariant();
                    if (!MatchKeys(name, cat.Keywords)) continue;
                    srcPos.Add(t.position);
                    srcNames.Add(t.name);
                }
            }
            else if (!_gloomOnly.Value)
            {
                // This branch runs whenever GloomOnly is off, even if a gloom segment exists;
                // FindObjectsOfType returns only active objects.
                foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (t == null) continue;
                    if (!t.gameObject.scene.IsValid()) continue;
                    if (_root != null && t.root == _root.transform) continue;
                    string name = t.name.ToLowerInvariant();
                    if (!MatchKeys(name, cat.Keywords)) continue;
                    srcPos.Add(t.position);
                    srcNames.Add(t.name);
                }
            }

            // The clustered result goes straight into the category lists and may then be cached.
            Cluster(srcPos, srcNames, cat.LivePos, cat.LiveNames, _clusterRadius.Value);

            // 缓存首次扫描结果（本图只扫一次）
            if (cat.LivePos.Count > 0)
            {
                // Caches the cluster without JesterBells, because those are appended afresh on
                // each scan.
                _bellCachePos.Clear();
                _bellCachePos.AddRange(cat.LivePos);
                _bellCacheNames.Clear();
                _bellCacheNames.AddRange(cat.LiveNames);
                _bellCacheValid = true;
            }
        }

        // 拼入 JesterBells（与已有点距离过近的跳过）
        if (_includeJesterBells.Value)
        {
            // Only active JesterBells in loaded scenes are added.
            foreach (var jb in Resources.FindObjectsOfTypeAll<JesterBells>())
            {
                if (jb == null || jb.gameObject == null) continue;
                var go = jb.gameObject;
                if (!go.scene.IsValid() || !go.activeInHierarchy) continue;
                // When a gloom segment exists, JesterBells outside it are ignored even with
                // GloomOnly off.
                if (gloomRoot != null && !IsDescendant(go.transform, gloomRoot.transform)) continue;

                // Checked against every point so far, including JesterBells added earlier in this
                // loop, so two bells within the radius give one point.
                bool dup = false;
                foreach (var p in cat.LivePos)
                {
                    if (Vector3.Distance(p, go.transform.position) <= _clusterRadius.Value)
                    {
                        dup = true; break;
                    }
                }
                if (dup) continue;
                cat.LivePos.Add(go.transform.position);
                cat.LiveNames.Add("JesterBells");
            }
        }
    }

    /// <summary>按 biome 8 (Swamp/雾沼段) 找段 parent。</summary>
    private GameObject FindGloomSegmentRoot(MapHandler map)
    {
        // Returns the parent of the first Swamp segment; that parent itself can be null.
        if (map.segments == null) return null;
        foreach (var s in map.segments)
        {
            if (s == null) continue;
            // A Swamp segment with no parent still ends the search and returns null.
            if (s.biome == Biome.BiomeType.Swamp) return s.segmentParent;
        }
        return null;
    }

    /// <summary>把聚类结果分发给各分类的 BeaconRenderer（开关在这里生效）。</summary>
    private void AssignRenderers()
    {
        // Hidden categories get an empty target list and a disabled renderer; their LivePos lists
        // are kept.
        foreach (var cat in _categories)
        {
            if (cat.Live == null) continue;
            cat.Live.targets.Clear();
            if (cat.Show.Value) cat.Live.targets.AddRange(cat.LivePos);
            cat.Live.enabled = cat.Show.Value;
        }
    }

    /// <summary>
    /// Empties targets only; each renderer's enabled flag is left unchanged.
    /// </summary>
    private void ClearRenderers()
    {
        foreach (var cat in _categories)
        {
            if (cat.Live != null) cat.Live.targets.Clear();
        }
    }

    private void UpdateStatus()
    {
        // Counts every category, luggage included, so a luggage hit alone gives the scanned
        // status.
        bool any = _categories.Any(c => c.LivePos.Count > 0);
        _status = any ? "已扫描" : "没扫到目标：看日志或调 NameFilter 关键词";
    }

    private void LogMatches()
    {
        foreach (var cat in _categories)
        {
            // Luggage is skipped here because ScanLuggage logs its own summary only when its
            // signature changes.
            if (cat == _luggage) continue;
            for (int i = 0; i < cat.LivePos.Count; i++)
            {
                Logger.LogInfo("[PEAKFinder] " + cat.DisplayName + " #" + (i + 1) + " '" + cat.LiveNames[i] + "' " + FmtVec(cat.LivePos[i]));
            }
        }
    }

    private void OnGUI()
    {
        if (!_showPanel)   // 可见性由 PanelKey 切换；关闭时不扫描也不渲染
        {
            return;
        }
        try
        {
            // Fixed 440x280 area at the top left; long summaries are laid out by GUILayout inside
            // it.
            GUILayout.BeginArea(new Rect(10, 10, 440, 280));
            GUILayout.BeginVertical("box");
            GUILayout.Label("<b>PEAK Finder</b>");
            GUILayout.Label("地图: " + (string.IsNullOrEmpty(_mapName) ? "-" : _mapName) + "   " + _status);
            // Prefers the variant detail string, which exists only when the climb order is aligned
            // and some variant was resolved; otherwise it shows the plain climb order.
            string mapDisplay = _todayDetailCn.Length > 0 ? _todayDetailCn : _mapSortingCn;
            if (mapDisplay.Length > 0) GUILayout.Label("今日: " + mapDisplay + "（" + _mapSegCount + "段）");
            foreach (var cat in _categories)
            {
                string st = cat.Show.Value ? "<color=#7CFC00>开</color>" : "<color=#A0A0A0>关</color>";
                string line = "共 " + cat.LivePos.Count;
                // Only the luggage row adds the per-segment summary and the opened count.
                if (cat == _luggage && cat.LivePos.Count > 0)
                {
                    line += "：" + _luggageSummary;
                    if (_luggageOpenedCount > 0) line += "，已开" + _luggageOpenedCount;
                }
                GUILayout.Label("[" + KeyShortLabel(cat.ToggleKeyEntry.Value) + "] " + cat.DisplayName + "   " + st + "   " + line);
            }
            GUILayout.Space(4);
            GUILayout.Label(KeyText(_toggleKey) + " 全开/关 | " + KeyText(_rescanKey) + " 重扫 | " + KeyText(_panelKey) + " 面板");
            GUILayout.Label("面板开启时: 数字 5-0 切分类");
            GUILayout.EndVertical();
            GUILayout.EndArea();

            // 世界标签（光柱头顶）
            Camera cam = Camera.main;
            // Draws one label per point of each shown category; Camera.main can be null, and
            // DrawWorldLabel then returns without drawing.
            foreach (var cat in _categories)
            {
                if (!cat.Show.Value || cat.Live == null) continue;
                for (int i = 0; i < cat.LivePos.Count; i++)
                {
                    DrawWorldLabel(cam, cat.LivePos[i], cat.WorldLabel, cat.Live.color);
                }
            }
        }
        catch (Exception e) { Logger.LogError("[PEAKFinder] OnGUI error: " + e); }
    }

    private static void DrawWorldLabel(Camera cam, Vector3 worldPos, string text, Color col)
    {
        if (cam == null) return;
        Vector3 s = cam.WorldToScreenPoint(worldPos);
        // A point behind the camera has z <= 0 and would otherwise project to a mirrored screen
        // spot.
        if (s.z <= 0) return;
        // GUI space has y pointing down, so screen y is flipped. Example: a point at screen (500,
        // 300) on a 1080-pixel-high screen gives a rect at (470, 768), 90 wide and 20 high.
        Rect r = new Rect(s.x - 30, Screen.height - s.y - 12, 90, 20);
        // GUI.color is set back to white so later GUI calls are not tinted.
        GUI.color = col;
        GUI.Label(r, text);
        GUI.color = Color.white;
    }

    /// <summary>按组件类型直接收目标（Mandrake / EarlyWorm / Beehive）。</summary>
    private void AddComponentTargets(Category cat, List<Vector3> pos, List<string> names)
    {
        // Returns inactive instances as well, and unlike ScanCapybara this scan keeps them.
        UnityEngine.Object[] objs = Resources.FindObjectsOfTypeAll(cat.MarkerType);
        if (objs == null) return;
        foreach (var o in objs)
        {
            var comp = o as Component;
            if (comp == null || comp.gameObject == null) continue;
            var go = comp.gameObject;
            // Objects not in a loaded scene, such as prefab assets, are skipped.
            if (!go.scene.IsValid()) continue;
            if (IsExcluded(go.transform)) continue;

            pos.Add(go.transform.position);
            names.Add(cat.ConfigName + " (" + go.name + ")");
        }
    }

    /// <summary>把场景里的道具按物体名关键词匹配。</summary>
    private void AddItemTargets(Category cat, List<Vector3> pos, List<string> names)
    {
        // Every Item in loaded scenes is checked by name, so held items fall to IsExcluded and
        // other categories' items fall to keyword mismatch.
        var items = Resources.FindObjectsOfTypeAll<Item>();
        foreach (var it in items)
        {
            if (it == null || it.gameObject == null) continue;
            var go = it.gameObject;
            if (!go.scene.IsValid()) continue;                          // 排除 prefab 资源
            if (IsExcluded(go.transform)) continue;                     // 排除 Character 持有 + 自家 root
            if (!MatchKeys(go.name.ToLowerInvariant(), cat.Keywords)) continue;
            
            pos.Add(go.transform.position);
            names.Add("Item (" + go.name + ")");
        }
    }

    /// <summary>判断 Transform 是否属于“要排除”的范围：自家 root 或任何 Character 的子树。</summary>
    private bool IsExcluded(Transform t)
    {
        // A null transform counts as excluded, so callers never add it.
        if (t == null) return true;
        if (_root != null && t.root == _root.transform) return true;
        // Costs one parent walk per character for each target.
        foreach (var c in _excludeChars)
        {
            if (c != null && IsDescendant(t, c)) return true;
        }
        return false;
    }

    /// <summary>
    /// Also true when t equals root.
    /// </summary>
    private static bool IsDescendant(Transform t, Transform root)
    {
        for (var p = t; p != null; p = p.parent)
        {
            if (p == root) return true;
        }
        return false;
    }

    /// <summary>
    /// Callers must lower-case lowerName; keys are already lower-cased by SplitList. An empty list
    /// never matches.
    /// </summary>
    private static bool MatchKeys(string lowerName, List<string> keys)
    {
        foreach (var k in keys)
        {
            if (k.Length > 0 && lowerName.Contains(k)) return true;
        }
        return false;
    }

    /// <summary>把距离小于 radius 的点归为一类，每类保留最高 y。不删除点，只合并显示。</summary>
    private static void Cluster(List<Vector3> srcPos, List<string> srcNames,
                                List<Vector3> outPos, List<string> outNames, float radius)
    {
        // A single greedy pass: each point joins the first output point within radius, otherwise
        // it starts a new one.
        outPos.Clear();
        outNames.Clear();
        if (srcPos.Count == 0) return;

        // outName 取每个聚类里"最高"那个原始点的名字，确保名字和光柱位置对应
        var indexBest = new List<int>(8); // 与 outPos 平行：当前聚类胜出源点的索引

        // Output points move to the highest member, so later points are measured against that
        // member rather than a center. Example with radius 50: A(0,0,0) starts a cluster;
        // B(30,10,0) is 31.6 away and higher, so the cluster moves to B; C(70,0,0) is 41.2 from B,
        // so it also merges although it is 70 from A.
        for (int i = 0; i < srcPos.Count; i++)
        {
            var p = srcPos[i];
            bool merged = false;
            for (int j = 0; j < outPos.Count; j++)
            {
                if (Vector3.Distance(outPos[j], p) <= radius)
                {
                    // On equal height the earlier point stays, so the result depends on input
                    // order.
                    if (p.y > outPos[j].y)
                    {
                        outPos[j] = p;
                        indexBest[j] = i;
                    }
                    merged = true;
                    break;
                }
            }
            if (!merged)
            {
                outPos.Add(p);
                indexBest.Add(i);
            }
        }

        // indexBest runs parallel to outPos, so each name comes from the same source point as its
        // beacon.
        foreach (var k in indexBest) outNames.Add(srcNames[k]);
    }

    private static List<string> SplitList(string s)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(s)) return list;
        foreach (var part in s.Split(','))
        {
            // Example: "Bell, ,TOWER" gives ["bell", "tower"]; blank pieces are dropped.
            var t = part.Trim().ToLowerInvariant();
            if (t.Length > 0) list.Add(t);
        }
        return list;
    }

    private static string FmtVec(Vector3 v)
    {
        // Rounded to whole units for the log lines.
        return "(" + v.x.ToString("F0") + ", " + v.y.ToString("F0") + ", " + v.z.ToString("F0") + ")";
    }

    private static string KeyText(ConfigEntry<KeyboardShortcut> entry)
    {
        // Only the main key is shown; a LeftControl+F1 shortcut prints as "F1".
        var main = entry.Value.MainKey;
        return main == KeyCode.None ? "(无)" : main.ToString();
    }

    /// <summary>面板行首短标签：数字键显示数字，其它显示键名；无键时用 -（与配置里的 CategoryKeyN 对应）。</summary>
    private static string KeyShortLabel(KeyboardShortcut ks)
    {
        KeyCode k = ks.MainKey;
        // Number-row keys show as one digit; KeyCode.Alpha5 gives "5".
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)k - (int)KeyCode.Alpha0).ToString();
        return k == KeyCode.None ? "-" : k.ToString();
    }

    private static Color ParseHexColor(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        string t = hex.TrimStart('#');
        // Fewer than six hex digits after the leading '#' means the fallback is used; text beyond
        // eight characters is ignored.
        if (t.Length < 6) return fallback;
        try
        {
            float r = Convert.ToInt32(t.Substring(0, 2), 16) / 255f;
            float g = Convert.ToInt32(t.Substring(2, 2), 16) / 255f;
            float b = Convert.ToInt32(t.Substring(4, 2), 16) / 255f;
            // Six digits give full opacity. Example: "80FF0040" gives r about 0.502, g 1, b 0 and
            // a about 0.251.
            float a = t.Length >= 8 ? Convert.ToInt32(t.Substring(6, 2), 16) / 255f : 1f;
            return new Color(r, g, b, a);
        }
        catch { return fallback; }
    }

    // ================== 山峰排序 =====================
    // 今日爬升顺序取自 MountainProgressHandler.progressPoints（title / localizedTitle），
    // 取不到时回退地图段列表。

    private void EnsureClimb(MapHandler map)
    {
        // Once loaded for a map, the climb list is not read again until the MapHandler changes.
        if (_climbLoaded && ReferenceEquals(_mphMap, map)) return;
        _mphMap = map;
        _climbLoaded = false;
        // A null map clears the list but leaves _climbLoaded false, so the next real map loads it.
        if (map == null) { _climbNames.Clear(); return; }
        try
        {
            _climbNames.Clear();
            _mph = FindObjectOfType<MountainProgressHandler>();
            if (_mph == null) return;
            var points = _mph.progressPoints;
            if (points == null || points.Length == 0) return;
            foreach (var pp in points)
            {
                if (pp == null) continue;
                string title = "";
                // Falls back to localizedTitle only when title is empty or cannot be read.
                try { title = pp.title ?? ""; } catch { }
                if (title.Length == 0) { try { title = pp.localizedTitle ?? ""; } catch { } }
                // Recognized aliases become canonical names, such as "beach" to "Shore"; other
                // non-empty titles are added as they are, trimmed.
                var canon = BiomeEn(title);
                if (canon.Length > 0) _climbNames.Add(canon);
            }
            // An empty result is not marked as loaded, so the next scan retries.
            _climbLoaded = _climbNames.Count > 0;
        }
        catch (Exception e)
        {
            _climbLoaded = false;
            Logger.LogWarning("[PEAKFinder] 读取今日爬升序列失败（下次扫描重试）: " + e.Message);
        }
    }

    /// <summary>是否为 BiomeEn 能识别的已知山名。</summary>
    private static bool IsKnownCanon(string canon)
    {
        // Input is normalized first, so canonical names with spaces match. Example: "The Kiln"
        // becomes "thekiln".
        switch (NormalizeKey(canon))
        {
            case "shore": case "beach": case "roots": case "gloom": case "swamp":
            case "ocean": case "nadir": case "tropics": case "citadel": case "caldera":
            case "volcano": case "thekiln": case "kiln": case "thepeak": case "peak":
            case "hell": case "mars": case "void": case "thecitadel": case "grasslands":
            case "skyblock": case "wisconsin": case "jungle": case "heaven": case "forest":
            case "alpine": case "desert": case "temple": case "snow": case "mesa":
                return true;
            default:
                return false;
        }
    }

    /// <summary>从段推规范英文名：
    /// 1) 先看段根对象名（清洗后是已知名字直接返回）；
    /// 2) 回退 biome 名。</summary>
    private static string CanonicalOfSegment(MapHandler.MapSegment seg)
    {
        try
        {
            var go = seg.segmentParent;
            if (go != null)
            {
                // Example: a parent named "Mesa_Segment" cleans to "Mesa", which is known and
                // returns "Mesa".
                var name = CleanRootName(go.name);
                if (name.Length > 0 && IsKnownCanon(name)) return BiomeEn(name);
            }
        }
        catch { }
        // Otherwise the biome name is used, and it counts only if its canonical form is a known
        // name.
        var biome = BiomeName(seg);
        if (biome.Length == 0) return "";
        var canon = BiomeEn(biome);
        return IsKnownCanon(canon) ? canon : "";
    }

    // 第 i 段的中文名：爬升序列对齐时取序列名，否则回退段根对象名或 biome 名。
    private string SegmentCnAt(List<MapHandler.MapSegment> order, int i)
    {
        // Uses the climb name only when the lists are aligned; otherwise derives the name from the
        // segment at index i.
        if (_climbOrderAligned && i < _climbNames.Count) return BiomeCn(_climbNames[i]);
        var canon = CanonicalOfSegment(order[i]);
        return canon.Length > 0 ? BiomeCn(canon) : BiomeCn(BiomeName(order[i]));
    }

    // 段位调试信息（日志用）
    private static string SegDebugInfo(MapHandler.MapSegment seg)
    {
        // Used only in the luggage debug log; failures give "?" rather than an exception.
        if (seg == null) return "?";
        try
        {
            var go = seg.segmentParent;
            return "容器:" + (go != null ? go.name : "(无)") + ", biome:" + BiomeName(seg);
        }
        catch { return "?"; }
    }


    // ================== 小丑行李 =====================

    // 默认键：5 曼德拉 · 6 雾沼虫 · 7 蜂巢 · 8 卡皮巴拉 · 9 钟塔 · 0 小丑行李。
    private static KeyCode DefaultCategoryKey(int index)
    {
        switch (index)
        {
            case 1: return KeyCode.Alpha5;
            case 2: return KeyCode.Alpha6;
            case 3: return KeyCode.Alpha7;
            case 4: return KeyCode.Alpha8;
            case 5: return KeyCode.Alpha9;
            case 6: return KeyCode.Alpha0;
            // Indices outside 1 to 6 get F9.
            default: return KeyCode.F9;
        }
    }

    private void BindLuggageConfig()
    {
        _luggageExport = Config.Bind("Export", "ExportEnabled", true,
            "小丑行李结果变化时自动导出每日报告（txt/json/latest.json → plugins/ClownLuggageFinder/reports，无坐标）");
    }

    /// <summary>未进图时清空行李会话状态。</summary>
    private void ResetLuggageSession()
    {
        // Passing null only clears the sorting strings and segment count.
        RefreshMapSorting(null);
        _luggageSig = "";
        _luggageLogSig = "";
        _luggageSummary = "";
        _luggageOpenedCount = 0;
        _clownHits.Clear();
        _climbOrderAligned = false;
        _climbAlignWarned = false;
    }

    private void RefreshMapSorting(MapHandler map)
    {
        _mapSortingCn = "";
        _mapSortingEn = "";
        _mapSegCount = 0;
        if (map == null) return;
        EnsureClimb(map);

        // At least two climb names are needed; a shorter list falls back to the map segment
        // biomes. Example: ["Shore", "Tropics", "Alpine"] gives "Shore>Tropics>Alpine" and a count
        // of 3.
        if (_climbNames.Count >= 2)
        {
            var cn = new StringBuilder();
            var en = new StringBuilder();
            foreach (var b in _climbNames)
            {
                if (cn.Length > 0) cn.Append("，");
                cn.Append(BiomeCn(b));
                if (en.Length > 0) en.Append(">");
                en.Append(b);
                _mapSegCount++;
            }
            _mapSortingCn = cn.ToString();
            _mapSortingEn = en.ToString();
            return;
        }

        // 兜底：按地图段列表
        if (map.segments == null) return;
        // The fallback skips segments without a biome name, so the count can be lower than the
        // segment count.
        var cnB = new StringBuilder();
        var enB = new StringBuilder();
        foreach (var s in map.segments)
        {
            if (s == null) continue;
            string biome = BiomeName(s);
            if (biome.Length == 0) continue;
            if (cnB.Length > 0) cnB.Append("，");
            cnB.Append(BiomeCn(biome));
            if (enB.Length > 0) enB.Append(">");
            enB.Append(BiomeEn(biome));
            _mapSegCount++;
        }
        _mapSortingCn = cnB.ToString();
        _mapSortingEn = enB.ToString();
    }

    /// <summary>
    /// All per-scan luggage results are reset first, so an early return leaves the category empty.
    /// </summary>
    private void ScanLuggage(Category cat, MapHandler map)
    {
        cat.LivePos.Clear();
        cat.LiveNames.Clear();
        _clownHits.Clear();
        _luggageSummary = "";
        _luggageOpenedCount = 0;
        if (map == null) return;
        EnsureClimb(map);

        // Hits are indexed against this filtered list, not map.segments.
        var order = OrderedSegments(map);
        if (order.Count == 0) return;
        // 只有序列与段列表等长才信任爬升序列的段名
        _climbOrderAligned = _climbNames.Count == order.Count;
        // Warns once per session when a non-empty climb list does not match the segment count.
        if (!_climbOrderAligned && !_climbAlignWarned && _climbNames.Count > 0)
        {
            _climbAlignWarned = true;
            Logger.LogWarning("[PEAKFinder] 爬升点数(" + _climbNames.Count + ")与段数(" + order.Count + ")不一致，行李段名回退 biome 解析（变体段可能标错）");
        }

        // FindObjectsOfTypeAll is tried first; FindObjectsOfType is tried only when that gives
        // null, throws or is empty.
        Luggage[] all = null;
        try { all = Resources.FindObjectsOfTypeAll<Luggage>(); } catch { }
        if (all == null || all.Length == 0)
        {
            try { all = FindObjectsOfType<Luggage>(); } catch { }
        }
        // Null only when neither query returned an array; an empty array continues and produces no
        // hits.
        if (all == null)
        {
            Logger.LogWarning("[PEAKFinder] 小丑行李扫描失败：Luggage 查询抛出异常");
            return;
        }

        int skipped = 0;
        foreach (var l in all)
        {
            if (l == null) continue;
            try
            {
                if (l.gameObject == null) continue;
                if (!l.gameObject.scene.IsValid()) continue;

                // 名字里带 clown 才算小丑行李
                string text = "";
                // Display name, object name and GetName are joined, with each failing part
                // skipped, and the "clown" test is not case sensitive.
                try { text += l.displayName; } catch { }
                try { text = text + " " + l.gameObject.name; } catch { }
                try { text = text + " " + l.GetName(); } catch { }
                if (!text.ToLowerInvariant().Contains("clown")) continue;

                var hit = new LuggageHit();
                try
                {
                    // A failed position read drops the hit and counts it as skipped, so no hit is
                    // left at the default zero vector.
                    var t = l.GetTransform();
                    hit.Pos = (t != null) ? t.position : l.gameObject.transform.position;
                }
                catch { skipped++; continue; }   // 位置读异常 → 丢这条（避免 0,0,0 误判）

                // Open stays false when IsOpen throws.
                try { hit.Open = l.IsOpen; } catch { }

                bool active = false;
                try { active = l.gameObject.activeInHierarchy; } catch { }

                // A hit that cannot be placed in any segment is dropped without being counted as
                // skipped.
                int locIdx = LocateSegmentIndex(order, l, active);
                if (locIdx < 0) continue;   // 定位不出 → 丢整条
                hit.SegIdx = locIdx;
                // The displayed number comes from the climb list when the lists differ in length.
                // Example: with five ordered segments and four climb names, a luggage in order[3]
                // whose canonical name is climb[2] is labelled segment 3, while SegIdx stays 3.
                int claimedIdx = locIdx;
                if (!_climbOrderAligned)
                {
                    var canon = CanonicalOfSegment(order[locIdx]);
                    int pos = canon.Length > 0 ? _climbNames.IndexOf(canon) : -1;
                    if (pos >= 0) claimedIdx = pos;
                }
                // The variant suffix is added only when _today is aligned.
                hit.SegLabel = "第" + (claimedIdx + 1) + "段·" + SegmentCnAt(order, locIdx) + TodayVariantSuffix(locIdx);

                _clownHits.Add(hit);
            }
            catch
            {
                skipped++;
            }
        }

        if (skipped > 0)
        {
            Logger.LogWarning("[PEAKFinder] 小丑行李扫描有 " + skipped + " 个对象处理异常（已跳过）");
        }

        // Sorting by SegIdx puts hits of the same segment next to each other for the run grouping
        // below.
        _clownHits.Sort(CompareBySeg);
        var sum = new StringBuilder();
        int open = 0;
        // Each run of equal SegIdx becomes one label with a ×n count, and opened hits are counted
        // across all runs.
        for (int i = 0; i < _clownHits.Count; i++)
        {
            var h = _clownHits[i];
            if (h.Open) open++;
            int n = 1;
            while (i + 1 < _clownHits.Count && _clownHits[i + 1].SegIdx == h.SegIdx)
            {
                if (_clownHits[i + 1].Open) open++;
                n++;
                i++;
            }
            if (sum.Length > 0) sum.Append("、");
            sum.Append(h.SegLabel);
            if (n > 1) sum.Append("×" + n);
        }
        _luggageSummary = sum.ToString();
        _luggageOpenedCount = open;

        // Beacons follow the sorted order, and each name carries an opened or unopened tag.
        foreach (var h in _clownHits)
        {
            cat.LivePos.Add(h.Pos);
            cat.LiveNames.Add(h.SegLabel + (h.Open ? "(已开)" : "(未开)"));
        }

        // Signature of segment and open state per hit, e.g. "0:0;6:1;6:0;"; opening a luggage
        // changes it, while moving one within its segment does not.
        var sb = new StringBuilder();
        foreach (var h in _clownHits) sb.Append(h.SegIdx + ":" + (h.Open ? "1" : "0") + ";");
        string sig = sb.ToString();
        // An empty result still updates the signature; TryExportLuggageReport then logs and writes
        // no file.
        if (sig != _luggageSig)
        {
            _luggageSig = sig;
            if (_luggageExport.Value)
            {
                TryExportLuggageReport(map, order);
            }
        }

        // Tracked apart from the export signature, so logging still happens when export is off.
        if (sig != _luggageLogSig)
        {
            _luggageLogSig = sig;
                Logger.LogInfo("[PEAKFinder] 小丑行李 " + (_clownHits.Count > 0 ? ("共 " + _clownHits.Count + "：" + _luggageSummary) : "本图未发现"));

            // 详细调试日志：输出每个行李的段位和行李所属段容器
            if (_clownHits.Count > 0)
            {
                var dbg = new StringBuilder();
                foreach (var h in _clownHits)
                {
                    var seg = h.SegIdx >= 0 && h.SegIdx < order.Count ? order[h.SegIdx] : null;
                    if (dbg.Length > 0) dbg.Append(" | ");
                    dbg.Append(h.SegLabel).Append(" <- ").Append(SegDebugInfo(seg));
                }
                dbg.Append("；爬升序列 ").Append(_climbNames.Count).Append(" 项 / 段列表 ").Append(order.Count).Append(" 项")
                    .Append(_climbOrderAligned ? "（对齐）" : "（未对齐）");
                Logger.LogInfo("[PEAKFinder] 段位解析: " + dbg);
            }
        }
    }

    /// <summary>
    /// Orders by segment index only; hits in the same segment keep no guaranteed relative order.
    /// </summary>
    private static int CompareBySeg(LuggageHit a, LuggageHit b)
    {
        return a.SegIdx.CompareTo(b.SegIdx);
    }

    /// <summary>本图山峰段顺序：只取 biome 名非空的段。</summary>
    private static List<MapHandler.MapSegment> OrderedSegments(MapHandler map)
    {
        // Entries without a biome name are left out, so indices here can differ from map.segments
        // indices.
        var order = new List<MapHandler.MapSegment>();
        if (map == null || map.segments == null) return order;
        foreach (var seg in map.segments)
        {
            if (seg == null) continue;
            // BiomeName also falls back to the parent object name, so a segment is dropped only
            // when both give nothing.
            if (BiomeName(seg).Length == 0) continue;
            order.Add(seg);
        }
        return order;
    }

    /// <summary>
    /// Four strategies in falling reliability: parent chain, unique name match, the current segment
    /// for active luggage, then the nearest segment parent.
    /// </summary>
    private static int LocateSegmentIndex(List<MapHandler.MapSegment> order, Luggage l, bool active)
    {
        // 首选：沿父链找段 segmentParent / segmentCampfire
        try
        {
            // The innermost ancestor that is a segment parent or campfire wins.
            var t = l.GetTransform();
            if (t == null) t = l.gameObject.transform;
            for (var p = t; p != null; p = p.parent)
            {
                if (p == null || p.gameObject == null) continue;
                for (int i = 0; i < order.Count; i++)
                {
                    if (GameObjectEquals(order[i].segmentParent, p.gameObject) ||
                        GameObjectEquals(order[i].segmentCampfire, p.gameObject))
                        return i;
                }
            }
        }
        catch { }

        // 次选：沿父链按对象名反推段（清洗后与段 biome 名比对）
        try
        {
            // Ancestor names are cleaned and compared to each segment's biome name. Example:
            // "Alpine_Segment" becomes "Alpine" and matches only if exactly one ordered segment is
            // Alpine.
            var t = l.GetTransform();
            if (t == null) t = l.gameObject.transform;
            for (var p = t; p != null; p = p.parent)
            {
                if (p == null || p.gameObject == null) continue;
                var name = CleanRootName(p.gameObject.name);
                if (name.Length == 0) continue;
                int match = -1;
                int matches = 0;
                for (int i = 0; i < order.Count; i++)
                {
                    if (NormalizeKey(name) == NormalizeKey(BiomeName(order[i])))
                    {
                        matches++;
                        match = i;
                    }
                }
                // Two segments with the same biome make the name ambiguous, so the walk goes on
                // up.
                if (matches == 1) return match;   // 名字唯一命中才可信
            }
        }
        catch { }

        // 再次：MapHandler.CurrentMapSegment（仅当行李 active 才可信）
        if (active)
        {
            try
            {
                // Only used for active luggage; a segment is matched by either its parent or its
                // campfire object.
                var cmsSeg = MapHandler.CurrentMapSegment;
                if (cmsSeg != null)
                {
                    for (int i = 0; i < order.Count; i++)
                    {
                        if (GameObjectEquals(order[i].segmentParent, cmsSeg.segmentParent) ||
                            GameObjectEquals(order[i].segmentCampfire, cmsSeg.segmentCampfire))
                            return i;
                    }
                }
            }
            catch { }
        }

        // 最后兜底：世界坐标最近段 parent
        try
        {
            // Compares squared distances to each segment parent's origin; returns -1 when no
            // segment has a parent.
            var t = l.GetTransform();
            if (t == null) t = l.gameObject.transform;
            if (t != null)
            {
                int best = -1;
                float bestDist = float.MaxValue;
                for (int i = 0; i < order.Count; i++)
                {
                    var go = order[i].segmentParent;
                    if (go == null) continue;
                    // Squared distance gives the same ordering as distance without a square root.
                    float d = (go.transform.position - t.position).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                return best;
            }
        }
        catch { }
        return -1;
    }

    /// <summary>
    /// Both must pass Unity's null check, so destroyed objects never compare equal.
    /// </summary>
    private static bool GameObjectEquals(GameObject a, GameObject b)
    {
        return a != null && b != null && ReferenceEquals(a, b);
    }

    private void TryExportLuggageReport(MapHandler map, List<MapHandler.MapSegment> order)
    {
        try
        {
            // Checked again here as well as by the caller.
            if (!_luggageExport.Value) return;
            if (map == null) return;
            // 二次验证：地图确实在运行且已初始化，才允许落盘（防状态误判）
            if (!MapHandler.Exists || !MapHandler.ExistsAndInitialized) return;
            // Zero hits write no file, so files from an earlier scan that day stay as they are.
            if (_clownHits.Count == 0)
            {
                Logger.LogInfo("[PEAKFinder] 小丑行李报告：当前地图未发现，跳过导出");
                return;
            }

            // Reports go into a folder under the BepInEx plugins path, created if missing.
            string dir = System.IO.Path.Combine(Paths.PluginPath, "ClownLuggageFinder", "reports");
            try { System.IO.Directory.CreateDirectory(dir); } catch { }

            // One file pair per local calendar day; every export that day overwrites it.
            string dateKey = DateTime.Now.ToString("yyyy-MM-dd");
            string file = System.IO.Path.Combine(dir, "clown_luggage_" + dateKey);

            // 文本报告，不暴露坐标
            var txt = new StringBuilder();
            // The text report lists segment labels and open state only, never positions.
            txt.AppendLine("=== PEAK 小丑行李每日报告（不含坐标） ===");
            txt.AppendLine("日期: " + dateKey);
            txt.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            txt.AppendLine("山峰排序(中文): " + _mapSortingCn);
            if (_todayDetailCn.Length > 0) txt.AppendLine("山峰排序(含变体): " + _todayDetailCn);
            txt.AppendLine("山峰排序(英文): " + _mapSortingEn);
            txt.AppendLine("小丑行李数量: " + _clownHits.Count);
            txt.AppendLine("");
            int no = 1;
            foreach (var h in _clownHits)
            {
                txt.AppendLine("小丑行李 #" + no + ":");
                txt.AppendLine("  位置: " + h.SegLabel);
                txt.AppendLine("  状态: " + (h.Open ? "已打开" : "未打开"));
                txt.AppendLine("");
                no++;
            }
            // The text file is written with a UTF-8 BOM, while the JSON files below are written
            // without one.
            System.IO.File.WriteAllText(file + ".txt", txt.ToString(), new UTF8Encoding(true));

            // JSON（segments 按段汇总数量，location 逐条列出）
            var j = new StringBuilder();
            // JSON is built by hand; string values go through JsonEsc.
            j.Append("{\"date\":\"" + DateTime.Now.ToString("M月d日") + "\",");
            j.Append("\"map\":\"" + JsonEsc(_mapSortingEn) + "\",");
            j.Append("\"MapSorting\":\"" + JsonEsc(_mapSortingCn) + "\",");
            if (_todayDetailCn.Length > 0) j.Append("\"MapSortingDetail\":\"" + JsonEsc(_todayDetailCn) + "\",");
            j.Append("\"num\":" + _clownHits.Count + ",");
            var segs = new StringBuilder();
            bool firstSeg = true;
            // Segment counts are keyed by label, and segments with no hits are left out.
            for (int i = 0; i < order.Count; i++)
            {
                int c = 0;
                foreach (var h in _clownHits) if (h.SegIdx == i) c++;
                if (c == 0) continue;
                if (!firstSeg) segs.Append(",");
                firstSeg = false;
                segs.Append("\"" + JsonEsc(SegmentCnAt(order, i) + TodayVariantSuffix(i)) + "\":" + c);
            }
            j.Append("\"segments\":{" + segs + "},");
            j.Append("\"location\":[");
            bool firstHit = true;
            foreach (var h in _clownHits)
            {
                if (!firstHit) j.Append(",");
                firstHit = false;
                j.Append("{\"segment\":\"" + JsonEsc(h.SegLabel) + "\",\"open\":" + (h.Open ? "true" : "false") + "}");
            }
            j.Append("],");
            j.Append("\"totalnum\":" + _clownHits.Count);
            j.Append("}");
            string json = j.ToString();
            System.IO.File.WriteAllText(file + ".json", json, new UTF8Encoding(false));
            // The same JSON is also written to latest.json, which is overwritten on every export.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "latest.json"), json, new UTF8Encoding(false));

            Logger.LogInfo("[PEAKFinder] 小丑行李报告已导出: " + file + ".txt");
        }
        catch (Exception e)
        {
            Logger.LogError("[PEAKFinder] 小丑行李报告导出失败: " + e);
        }
    }

    /// <summary>从段取 biome 名：biome.ToString() 优先；
    /// 再回退段根对象名（清洗掉 Segment/Campfire 后缀）。</summary>
    private static string BiomeName(MapHandler.MapSegment seg)
    {
        // Enum ToString gives the member name; a value printed as "0" falls through to the parent
        // object name.
        try
        {
            string b = seg.biome.ToString();
            if (!string.IsNullOrEmpty(b) && b != "0") return b;
        }
        catch { }
        try
        {
            var go = seg.segmentParent;
            if (go != null)
            {
                var n = CleanRootName(go.name);
                if (n.Length > 0) return n;
            }
        }
        catch { }
        return "";
    }

    // ====== 中文名称 ======
    private static string BiomeCn(string en)
    {
        // Aliases share one Chinese name; unknown input is returned trimmed, or empty for null.
        switch (NormalizeKey(en))
        {
            case "shore": case "beach": return "海岸";
            case "tropics": case "jungle": return "雨林";
            case "roots": case "forest": return "森林";
            case "alpine": case "snow": return "雪山";
            case "desert": case "mesa": return "方山";
            case "gloom": case "swamp": return "雾沼";
            case "citadel": case "temple": case "thecitadel": return "城塞";
            case "caldera": case "volcano": return "火山";
            case "thekiln": case "kiln": return "熔炉";
            case "thepeak": case "peak": return "顶峰";
            case "grasslands": return "草原";
            case "ocean": return "海洋";
            case "skyblock": return "浮岛";
            case "hell": return "地狱";
            case "heaven": return "天堂";
            case "mars": return "火星";
            case "wisconsin": return "威斯康星";
            case "void": return "虚空";
            case "nadir": return "深渊";
            default: return (en ?? "").Trim();
        }
    }

    // 规范英文名
    private static string BiomeEn(string en)
    {
        // Gives the canonical English names used in _climbNames and TodaySeg.Canon; unknown input
        // is returned trimmed.
        switch (NormalizeKey(en))
        {
            case "shore": case "beach": return "Shore";
            case "tropics": case "jungle": return "Tropics";
            case "roots": case "forest": return "Roots";
            case "alpine": case "snow": return "Alpine";
            case "desert": case "mesa": return "Mesa";
            case "gloom": case "swamp": return "Gloom";
            case "citadel": case "temple": case "thecitadel": return "The Citadel";
            case "caldera": case "volcano": return "Caldera";
            case "thekiln": case "kiln": return "The Kiln";
            case "thepeak": case "peak": return "The Peak";
            case "grasslands": return "Grasslands";
            case "ocean": return "Ocean";
            case "skyblock": return "Skyblock";
            case "hell": return "Hell";
            case "heaven": return "Heaven";
            case "mars": return "Mars";
            case "wisconsin": return "Wisconsin";
            case "void": return "Void";
            case "nadir": return "Nadir";
            default: return (en ?? "").Trim();
        }
    }

    /// <summary>
    /// Lower-cases and removes underscores, hyphens, spaces and dots. Example: "The_Kiln" becomes
    /// "thekiln".
    /// </summary>
    private static string NormalizeKey(string en)
    {
        if (en == null) return "";
        var sb = new StringBuilder();
        var low = en.ToLowerInvariant();
        for (int i = 0; i < low.Length; i++)
        {
            char ch = low[i];
            if (ch == '_' || ch == '-' || ch == ' ' || ch == '.') continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    private static string CleanRootName(string n)
    {
        if (n == null) return "";
        // "_Segment" is removed before "Segment" so no stray underscore is left inside; leftover
        // edge separators are then trimmed. Example: "Campfire_Shore" becomes "_Shore" and then
        // "Shore".
        return n.Replace("_Segment", "").Replace("Segment", "")
                .Replace("_Campfire", "").Replace("Campfire", "")
                .Trim().Trim(new char[] { '_', '-', ' ', '.' });
    }

    private static string JsonEsc(string s)
    {
        if (s == null) return "";
        // Only backslash and double quote are escaped.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
    #region 今日地图详情（海拔排序 + 段变体）

    internal void BindTodayConfig()
    {
        _todayExport = Config.Bind("Export", "ExportTodayMapDetail", true,
            "今日地图详情变化时自动导出 json（plugins/ClownLuggageFinder/reports/today_map_*.json，无坐标）；Ctrl+F1 重扫也会导出");
    }

    internal static bool BiomeHasVariant(int biome)
    {
        // These biomes must agree with the VariantCnMap keys and the Mesa/Roots checks in
        // CollectChosenVariantName.
        return biome == (int)Biome.BiomeType.Shore || biome == (int)Biome.BiomeType.Tropics || biome == (int)Biome.BiomeType.Alpine
            || biome == (int)Biome.BiomeType.Mesa || biome == (int)Biome.BiomeType.Roots;
    }

    private void RebuildToday(MapHandler map)
    {
        // Cleared first, so a missing map or empty climb list leaves no entries.
        _today.Clear();
        _todayDetailCn = "";
        if (map == null) return;
        var order = OrderedSegments(map);
        // Without a climb list no entries are made, so RefreshTodayDetail rebuilds on every scan
        // until climb names appear.
        if (_climbNames.Count == 0 || order.Count == 0) return;
        _todayAligned = _climbNames.Count == order.Count;
        int n = _todayAligned ? _climbNames.Count : order.Count;
        for (int i = 0; i < n; i++)
        {
            var s = new TodaySeg { Index = i };
            // Aligned entries take the climb name; otherwise the segment's biome name is converted
            // to its canonical form.
            s.Canon = _todayAligned ? _climbNames[i] : BiomeEn(BiomeName(order[i]));
            // Entry i reads segment i, which exists in both cases since n never exceeds
            // order.Count.
            try { s.Biome = (int)order[i].biome; } catch { s.Biome = -1; }
            _today.Add(s);
        }
    }

    /// <summary>每次扫描查一次：尚未定下的段去解析真实变体（先查段父，再查上一级父）。
    /// 变体变化或手动重扫时导出。</summary>
    private void RefreshTodayDetail(MapHandler map, bool forceExport)
    {
        try
        {
            // Leaving the map clears all today state and signatures, so the next map rebuilds and
            // exports afresh.
            if (map == null) { _todayMapSig = ""; _todayExportSig = ""; _today.Clear(); _todayDetailCn = ""; return; }
            string sig = map.gameObject.scene.name + "|" + string.Join(">", _climbNames.ToArray());
            // An empty _today also rebuilds, so a failed build is retried on each scan.
            bool rebuilt = sig != _todayMapSig || _today.Count == 0;
            if (rebuilt) { _todayMapSig = sig; RebuildToday(map); }
            if (_today.Count == 0) return;

            var order = OrderedSegments(map);
            bool changed = false;
            for (int i = 0; i < _today.Count; i++)
            {
                var ts = _today[i];
                // Resolved segments and biomes without variants are skipped, so only unresolved
                // segments cost a hierarchy search.
                if (ts.Done || !BiomeHasVariant(ts.Biome)) continue;
                bool parentActive;
                string v = ResolveSegmentVariant(order, i, ts.Biome, out parentActive);
                if (v == null) continue;   // 段父未激活/找不到 → 下次重试
                // A segment is done once a variant name is found, or once its parent is active
                // with none visible.
                ts.Done = v.Length > 0 || parentActive;
                // Only a new name marks the detail as changed, so resolving to the same name again
                // does not re-export.
                if (v.Length > 0 && v != ts.VariantEn)
                {
                    ts.VariantEn = v;
                    ts.VariantCn = LocalizeVariant(ts.Biome, v);  // 名字表无则保持原名
                    changed = true;
                    Logger.LogInfo("[PEAKFinder] 今日变体: 段" + (i + 1) + "·" + ts.Canon + " = " + v + (ts.VariantCn.Length > 0 ? "（" + ts.VariantCn + "）" : ""));
                }
            }
            // _todayDetailCn stays empty until a variant is resolved, and the panel meanwhile
            // shows the plain climb order.
            if (changed) RefreshDetailString();
            if (forceExport || changed)
            {
                // The export signature joins the map signature and the canonical list with
                // variants; a manual rescan exports even when it is unchanged.
                string es = _todayMapSig + "|" + BuildDetailCanons();
                if (forceExport || es != _todayExportSig) { _todayExportSig = es; TryExportTodayDetail(map); }
            }
        }
        catch (Exception e) { Logger.LogWarning("[PEAKFinder] 今日变体解析失败: " + e.Message); }
    }

    /// <summary>返回值：非空=已解析；""=段父激活但无可见变体；null=父未激活/找不到（下次重试）。
    /// parentActive=true 表示段已激活。</summary>
    private string ResolveSegmentVariant(List<MapHandler.MapSegment> order, int i, int biome, out bool parentActive)
    {
        // Reset first, so every return path, including the catch, sees a defined value.
        parentActive = false;
        try
        {
            if (i >= order.Count) return null;
            var go = order[i].segmentParent;
            if (go == null) return null;
            // Recorded before the search, so a parent that is active but has no variants can still
            // return "" below.
            parentActive = go.activeInHierarchy;
            var chosen = CollectChosenVariantName(go, biome);
            if (chosen != null) return chosen;
            // 再查上一级父
            var up = go.transform.parent;
            if (up != null && up.gameObject != null && up.gameObject != go)
            {
                var upChosen = CollectChosenVariantName(up.gameObject, biome);
                if (upChosen != null) { parentActive = true; return upChosen; }
            }
            return parentActive ? "" : null;
        }
        catch (Exception e)
        {
            Logger.LogWarning("[PEAKFinder] 段变体读取异常: " + e.Message);
            return parentActive ? "" : null;
        }
    }

    /// <summary>取 root 下活跃的变体物体名。
    /// Mesa/Roots: VariantObject（NoVariant=Default）；其它 biome: BiomeVariant。</summary>
    private string CollectChosenVariantName(GameObject root, int biome)
    {
        // Returns null when nothing active is found, which the caller treats as try again later.
        if (root == null) return null;
        if (biome == (int)Biome.BiomeType.Mesa || biome == (int)Biome.BiomeType.Roots)
        {
            var cands = new List<string>();
            var comps = root.GetComponentsInChildren<VariantObject>(true);
            if (comps == null) return null;
            foreach (var c in comps)
            {
                if (c == null || c.gameObject == null) continue;
                var g = c.gameObject;
                // Under an inactive root every child is inactive in the hierarchy, so activeSelf
                // is used to read which variant is switched on.
                bool active = root.activeInHierarchy ? g.activeInHierarchy : g.activeSelf;
                if (active) cands.Add(g.name);
            }
            // 确定性优先级：已知名字 > Default > 任意
            var known = biome == (int)Biome.BiomeType.Mesa ? MesaKnownVariants : RootsKnownVariants;
            // Priority is a known name, then "Default", then the first candidate. Example: active
            // Mesa candidates ["NoVariant", "TornadoHell"] give "TornadoHell".
            foreach (var candidate in cands) if (known.Contains(CleanVariant(biome, candidate))) return CleanVariant(biome, candidate);
            foreach (var candidate in cands) if (candidate.Equals("Default", StringComparison.Ordinal)) return CleanVariant(biome, candidate);
            if (cands.Count == 0) return null;
            return CleanVariant(biome, cands[0]);
        }
        // Other biomes take the first distinct active BiomeVariant name, in
        // GetComponentsInChildren order.
        var names = new List<string>();
        var gens = root.GetComponentsInChildren<BiomeVariant>(true);
        if (gens == null) return null;
        foreach (var c in gens)
        {
            if (c == null || c.gameObject == null) continue;
            var g = c.gameObject;
            bool active = root.activeInHierarchy ? g.activeInHierarchy : g.activeSelf;
            if (!active) continue;
            var nm = g.name;
            if (!string.IsNullOrWhiteSpace(nm) && !names.Contains(nm)) names.Add(nm.Trim());
        }
        if (names.Count == 0) return null;
        return CleanVariant(biome, names[0]);
    }

    /// <summary>物体名 → 名字表键。
    /// Mesa：NoVariant→Default，CacusHell→CactusHell。Roots：按空格/连字符拆开，首字母大写，去掉结构词 Redwoods/Variant。</summary>
    private static string CleanVariant(int biome, string variant)
    {
        if (biome == (int)Biome.BiomeType.Mesa)
        {
            // Mesa names are mapped to VariantCnMap keys by exact, case-sensitive match; other
            // Mesa names pass through.
            if (variant.Equals("NoVariant", StringComparison.Ordinal)) return "Default";
            if (variant.Equals("CacusHell", StringComparison.Ordinal)) return "CactusHell";
            return variant;
        }
        if (biome != (int)Biome.BiomeType.Roots) return variant;
        // Roots names with spaces or hyphens become title-case words with structural words
        // removed. Example: "redwoods-deep woods" splits to ["Redwoods", "Deep Woods"]? No: it
        // splits on both, giving ["Redwoods", "Deep", "Woods"], which becomes "DeepWoods".
        var parts = variant.Split(new char[] { ' ', '-' });
        // A one-word name is returned unchanged, so "deepwater" stays lower case and misses
        // RootsKnownVariants.
        if (parts.Length <= 1) return variant;
        for (int p = 0; p < parts.Length; p++)
        {
            var s = parts[p];
            if (s.Length > 0) s = char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
            if (RootsStructuralNames.Contains(s)) s = "";
            parts[p] = s;
        }
        return string.Join("", parts);
    }

    /// <summary>
    /// Falls back to the English name when the biome or variant is not in the table.
    /// </summary>
    private static string LocalizeVariant(int biome, string variant)
    {
        if (VariantCnMap.TryGetValue(biome, out var m))
        {
            if (m.TryGetValue(variant, out var cn)) return cn;
        }
        return variant;
    }

    private void RefreshDetailString()
    {
        _todayDetailCn = "";
        // Built only when aligned, because Canon names then come from the climb order.
        if (!_todayAligned || _today.Count == 0) return;
        var sb = new StringBuilder();
        foreach (var s in _today)
        {
            if (sb.Length > 0) sb.Append("，");
            sb.Append(BiomeCn(s.Canon));
            if (s.VariantCn.Length > 0) sb.Append('(').Append(s.VariantCn).Append(')');
        }
        _todayDetailCn = sb.ToString();
    }

    /// <summary>
    /// Example: "Shore(SnakeBeach)&gt;Tropics&gt;Mesa(TornadoHell)"; used as the export signature
    /// and as the JSON map field.
    /// </summary>
    private string BuildDetailCanons()
    {
        var sb = new StringBuilder();
        foreach (var s in _today)
        {
            if (sb.Length > 0) sb.Append('>');
            sb.Append(s.Canon);
            if (s.VariantEn.Length > 0) sb.Append('(').Append(s.VariantEn).Append(')');
        }
        return sb.ToString();
    }

    private string TodayVariantSuffix(int segIdx)
    {
        // Empty when not aligned, so luggage labels carry variants only when _today indices match
        // segment indices.
        if (!_todayAligned || segIdx < 0 || segIdx >= _today.Count) return "";
        var ts = _today[segIdx];
        return ts.VariantCn.Length > 0 ? "(" + ts.VariantCn + ")" : "";
    }

    /// <summary>
    /// Replaces each character Path.GetInvalidFileNameChars lists with '_'; null or empty gives
    /// "level".
    /// </summary>
    private static string SafeFileName(string n)
    {
        if (string.IsNullOrEmpty(n)) return "level";
        var inv = System.IO.Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (var ch in n)
        {
            bool bad = false;
            foreach (var c in inv) if (ch == c) { bad = true; break; }
            sb.Append(bad ? '_' : ch);
        }
        return sb.ToString();
    }

    private void TryExportTodayDetail(MapHandler map)
    {
        try
        {
            // The flag is checked here, so a manual rescan with this option off writes nothing.
            if (!_todayExport.Value) return;
            if (map == null || _today.Count == 0) return;
            if (!MapHandler.Exists || !MapHandler.ExistsAndInitialized) return; // 二次验证
            string dir = System.IO.Path.Combine(Paths.PluginPath, "ClownLuggageFinder", "reports");
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            string dateKey = DateTime.Now.ToString("yyyy-MM-dd");
            // Written to the same reports folder as the luggage files, with one file per day
            // overwritten on each export.
            string file = System.IO.Path.Combine(dir, "today_map_" + dateKey); // 与小丑行李共用 reports，内容不含小丑行李字段
            var j = new StringBuilder();
            j.Append("{\"date\":\"" + DateTime.Now.ToString("M月d日") + "\",");
            // The scene name is cleaned only for this JSON field; file names use the date.
            j.Append("\"level\":\"" + JsonEsc(SafeFileName(map.gameObject.scene.name)) + "\","); // 场景名
            j.Append("\"map\":\"" + JsonEsc(BuildDetailCanons()) + "\",");
            // Falls back to the plain Chinese climb order when no variant detail exists.
            j.Append("\"MapSorting\":\"" + JsonEsc(_todayDetailCn.Length > 0 ? _todayDetailCn : _mapSortingCn) + "\",");
            j.Append("\"num\":" + _today.Count + ",");
            j.Append("\"segments\":[");
            bool first = true;
            foreach (var s in _today)
            {
                if (!first) j.Append(",");
                first = false;
                string cnl = BiomeCn(s.Canon);
                j.Append("{\"index\":" + s.Index + ",");
                j.Append("\"label\":\"" + JsonEsc("第" + (s.Index + 1) + "段·" + cnl + TodayVariantSuffix(s.Index)) + "\",");
                j.Append("\"biome\":\"" + JsonEsc(s.Canon) + "\",");
                j.Append("\"biome_cn\":\"" + JsonEsc(cnl) + "\",");
                j.Append("\"variant\":\"" + JsonEsc(s.VariantEn) + "\",");
                j.Append("\"variant_cn\":\"" + JsonEsc(s.VariantCn) + "\"}");
            }
            j.Append("]}");
            string json = j.ToString();
            // A per-day file and today_map_latest.json receive identical JSON.
            System.IO.File.WriteAllText(file + ".json", json, new UTF8Encoding(false));
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "today_map_latest.json"), json, new UTF8Encoding(false));
            Logger.LogInfo("[PEAKFinder] 今日地图详情已导出: " + file + ".json" + (_todayDetailCn.Length > 0 ? "（" + _todayDetailCn + "）" : ""));
        }
        catch (Exception e)
        {
            Logger.LogError("[PEAKFinder] 今日地图详情导出失败: " + e);
        }
    }
    #endregion
}
