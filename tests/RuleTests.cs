/*
 * Checks the rules one at a time. Each test writes a small config override into a new Host, builds
 * a map of chosen biomes with Map or LoadMap, and places objects by name or component type with
 * Put, PutLuggage and Variant. The static import of GameHost lets these helpers be called without
 * a prefix. A segment parent puts an object inside that segment; a null parent leaves it loose in
 * the scene. After a frame opens the panel, the test reads the beam targets, the panel or the log.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;
using static GameHost;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Returns only the segments of a freshly loaded map of the given biomes.
    /// </summary>
    private static MapHandler.MapSegment[] Map(params Biome.BiomeType[] biomes)
    {
        return LoadMap(biomes).segments;
    }

    // ----- scanning -----

    [Fact]
    public void AutoScan_IntervalNeverUnderHalfASecond()
    {
        using var h = new Host("[General]", "ScanInterval = 0.1");
        var s = Map(Biome.BiomeType.Shore);
        h.Frame(KeyCode.F1);
        Put<Mandrake>("Mandrake", s[0].segmentParent, 0, 0, 0);
        // ScanInterval 0.1 is raised to 0.5. At 0.3 seconds after the opening scan the mandrake is
        // not found yet; by 0.6 a rescan has found it.
        h.Wait(0.3f);
        Assert.Empty(h.Beams[Host.Mandrake].targets);
        h.Wait(0.3f);
        Assert.Single(h.Beams[Host.Mandrake].targets);
    }

    [Fact]
    public void AutoScan_OffScansOnlyWhenThePanelOpens()
    {
        using var h = new Host("[General]", "AutoScan = false");
        var s = Map(Biome.BiomeType.Shore);
        h.Frame(KeyCode.F1);
        Put<Mandrake>("Mandrake", s[0].segmentParent, 0, 0, 0);
        // With AutoScan off, thirty seconds bring no rescan. The only scan ran on an empty
        // segment, so the panel shows the no-target hint.
        h.Wait(30);
        Assert.Empty(h.Beams[Host.Mandrake].targets);
        Assert.Contains("没扫到目标：看日志或调 NameFilter 关键词", h.Panel);
    }

    [Fact]
    public void Cluster_KeepsTheHighestPointAndDependsOnInputOrder()
    {
        using var h = new Host();
        // (0,0,0), (40,10,0), (85,0,0): the second lifts the cluster to (40,10,0), which the third
        // is 46 from, so all three merge.
        var s = Map(Biome.BiomeType.Shore)[0].segmentParent;
        // Plain Put gives bare named objects, found by name under the segment; the default
        // ClusterRadius of 50 decides the merges.
        foreach (var x in new[] { 0, 40, 85 }) Put("Mandrake", s, x, x == 40 ? 10 : 0, 0);
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(40, 10, 0) }, h.Beams[Host.Mandrake].targets);

        // From (85,0,0) first, (0,0,0) is 85 away and stays apart.
        s = Map(Biome.BiomeType.Shore)[0].segmentParent;
        foreach (var x in new[] { 85, 0, 40 }) Put("Mandrake", s, x, x == 40 ? 10 : 0, 0);
        // On the new map, (40,10,0) is 46 from (85,0,0). It joins that first cluster and lifts it,
        // so it is listed before (0,0,0).
        h.Frame();
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        Assert.Equal(new[] { new Vector3(40, 10, 0), new Vector3(0, 0, 0) }, h.Beams[Host.Mandrake].targets);
    }

    [Fact]
    public void Items_TrimmedLowerCasedKeywords_NamesOnlyUnderSegments_SpawnersSkipped()
    {
        // The filter is split on commas, trimmed and lower-cased, and the empty last part is
        // dropped, so "rooty" matches RootyPlant.
        using var h = new Host("[Scan]", "MandrakeNameFilter =  Mandrake , ROOTY ,");
        var s = Map(Biome.BiomeType.Shore)[0].segmentParent;
        Put("RootyPlant", s, 0, 0, 0);
        Put("MandrakeSpawner", s, 0, 0, 200);
        Put("Mandrake", null, 0, 0, 400);
        Put<Item>("Mandrake", null, 0, 0, 600);
        // MandrakeSpawner is skipped although it matches. The loose named Mandrake is not found,
        // because names count only under segments. The Item at z = 600 is found and comes first.
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(0, 0, 600), new Vector3(0, 0, 0) }, h.Beams[Host.Mandrake].targets);
    }

    [Fact]
    public void Items_SwampOnlyWalksTheSwampSegmentAlone()
    {
        using var h = new Host("[Scan]", "SwampOnly = true");
        var s = Map(Biome.BiomeType.Shore, Biome.BiomeType.Swamp);
        Put("Mandrake", s[0].segmentParent, 0, 0, 0);
        Put("Mandrake", s[1].segmentParent, 0, 0, 400);
        // SwampOnly walks the swamp segment alone, so the shore mandrake at the origin is missed.
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(0, 0, 400) }, h.Beams[Host.Mandrake].targets);
    }

    [Fact]
    public void Capybara_RejectsAnchorsSpawnersLodsDisabledInactiveAndMirageFakes()
    {
        using var h = new Host();
        var s = Map(Biome.BiomeType.Alpine, Biome.BiomeType.Mesa);
        var mesa = s[1].segmentParent;
        // Each mesa object is excluded for its own reason, in the order the log lists them:
        // capybara anchor, spawner, LOD proxy, inactive, under a MirageGroup, and a HotSpring with
        // a Mirage component below it.
        Put("Capybara_HotSpring", mesa, 0, 0, 400);
        Put("OasisSpawner", mesa, 0, 0, 500);
        Put("Oasis_LOD1", mesa, 0, 0, 600);
        Put("Oasis", mesa, 0, 0, 700).SetActive(false);
        Put("Oasis", Put("MirageGroup", mesa, 0, 0, 800), 0, 0, 800);
        Put<Mirage>("Fx", Put("HotSpring", mesa, 0, 0, 900), 0, 0, 900);
        // A Capybara component on an inactive object counts as a skipped disabled instance. That
        // leaves the alpine HotSpring as the only target.
        Put<Capybara>("Capybara", mesa, 0, 0, 1000).gameObject.SetActive(false);
        Put("HotSpring", s[0].segmentParent, 0, 0, 0);
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(0, 0, 0) }, h.Beams[Host.Capybara].targets);
        Assert.Contains("跳过禁用组件实例 1；地标排除: Capybara_HotSpring(capybara锚点), OasisSpawner(生成锚点), "
            + "Oasis_LOD1(LOD代理), Oasis(禁用), Oasis(Mirage幻影), HotSpring(Mirage幻影)", h.Log);
    }

    [Fact]
    public void Bells_GloomOnlyWithNoSwampSegmentGivesNone()
    {
        using var h = new Host();
        // GloomOnly is on by default. With no swamp segment, even the loose JesterBells is not
        // scanned.
        Put("BellTower", Map(Biome.BiomeType.Shore)[0].segmentParent, 0, 0, 0);
        Put<Peak.JesterBells>("Jester", null, 0, 0, 100);
        h.Frame(KeyCode.F1);
        Assert.Empty(h.Beams[Host.Bell].targets);
        Assert.Contains("钟塔：本图无雾沼段，跳过扫描（数量应为 0）", h.Log);
    }

    [Fact]
    public void Bells_GloomOnlyOffScansTheWholeSceneForActiveObjects()
    {
        using var h = new Host("[Scan]", "GloomOnly = false");
        var s = Map(Biome.BiomeType.Shore, Biome.BiomeType.Swamp);
        // With GloomOnly off, the whole scene is searched by name. The shore tower and the loose
        // Belfry count; the inactive Bell does not.
        Put("BellTower", s[0].segmentParent, 0, 0, 0);
        Put("Belfry", null, 0, 0, 200);
        Put("Bell", null, 0, 0, 300).SetActive(false);
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 200) }, h.Beams[Host.Bell].targets);
    }

    [Fact]
    public void Bells_JesterBellsOutsideTheSwampNearATowerOrInactiveSkipped_ResultKeptForTheMap()
    {
        using var h = new Host();
        var swamp = Map(Biome.BiomeType.Swamp)[0].segmentParent;
        Put("BellTower", swamp, 0, 0, 0);
        // The jester at (30,0,30) is about 42 from the tower and is skipped as beside it. The
        // inactive jester and the one outside the swamp are skipped too.
        Put<Peak.JesterBells>("Jester", swamp, 30, 0, 30);
        Put<Peak.JesterBells>("Jester", swamp, 0, 0, 300).gameObject.SetActive(false);
        Put<Peak.JesterBells>("Jester", null, 0, 0, 600);
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(0, 0, 0) }, h.Beams[Host.Bell].targets);

        // A Belfry added after the first result is not picked up, because the bell result is kept
        // for the map.
        Put("Belfry", swamp, 0, 0, 900);
        h.Wait(5);
        Assert.Equal(new[] { new Vector3(0, 0, 0) }, h.Beams[Host.Bell].targets);
    }

    // ----- clown luggage -----

    [Fact]
    public void Luggage_PlacedByObjectName_ElseCurrentSegmentWhenActive_ElseNearest()
    {
        using var h = new Host();
        var map = LoadMap(new[] { Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine, Biome.BiomeType.Mesa },
            "Shore", "Tropics", "Alpine", "Mesa");
        // Segment 1 is Tropics. The first luggage is placed by its Campfire_Mesa parent's name,
        // the active loose one at z = 10 by the current segment, and the inactive one at z = 790
        // by the nearest segment, Alpine. The panel lists them in segment order.
        map.currentSegment = 1;
        PutLuggage("Clown", Put("Campfire_Mesa", null, 0, 0, 0), 0, 0, 0, false);
        PutLuggage("Clown", null, 0, 0, 10, false);
        PutLuggage("Clown", null, 0, 0, 790, false).gameObject.SetActive(false);
        h.Frame(KeyCode.F1);
        Assert.Contains("共 3：第2段·雨林、第3段·雪山、第4段·方山", h.Panel);
    }

    [Fact]
    public void Luggage_NumberedByClimbPosition_WhenClimbAndSegmentsAreNotAligned()
    {
        using var h = new Host();
        var b = new[]
        {
            Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Volcano,
            Biome.BiomeType.Alpine, Biome.BiomeType.Mesa, Biome.BiomeType.Swamp
        };
        // There are five titles for six segments, with none for Volcano. Both luggage show as the
        // third stop, and the mismatch is logged.
        var s = LoadMap(b, "Shore", "Tropics", "Alpine", "Mesa", "Gloom").segments;
        PutLuggage("Clown", s[2].segmentParent, 0, 0, 800, true);
        PutLuggage("Clown", s[3].segmentParent, 0, 0, 1200, false);
        h.Frame(KeyCode.F1);
        Assert.Contains("共 2：第3段·火山、第3段·雪山，已开1", h.Panel);
        Assert.Contains("爬升点数(5)与段数(6)不一致", h.Log);
    }

    [Fact]
    public void LuggageReport_NothingWrittenWhenNoneIsFound_OrWhenExportIsOff()
    {
        using (var h = new Host())
        {
            // After the first report, the folder is deleted and the only luggage destroyed. The
            // next scan finds none, logs the skip and creates nothing.
            var clown = PutLuggage("Clown", Map(Biome.BiomeType.Shore)[0].segmentParent, 0, 0, 0, false);
            h.Frame(KeyCode.F1);
            Directory.Delete(h.Reports, true);
            Object.Destroy(clown.gameObject);
            h.Wait(5);
            Assert.Contains("小丑行李报告：当前地图未发现，跳过导出", h.Log);
            Assert.False(Directory.Exists(h.Reports));
        }
        using (var h = new Host("[Export]", "ExportEnabled = false"))
        {
            // With ExportEnabled false the panel still counts the luggage, but no report is
            // written.
            PutLuggage("Clown", Map(Biome.BiomeType.Shore)[0].segmentParent, 0, 0, 0, false);
            h.Frame(KeyCode.F1);
            Assert.Contains("共 1：第1段·海岸", h.Panel);
            Assert.False(File.Exists(Path.Combine(h.Reports, "latest.json")));
        }
    }

    [Fact]
    public void LuggageReport_QuotesAndBackslashesInNamesAreEscaped()
    {
        using var h = new Host();
        // The quotes and backslash survive the JSON round trip, both in the map field, where the
        // titles are joined by '>', and in the segment label.
        string odd = "Mount \"K2\" \\ Ridge";
        var s = LoadMap(new[] { Biome.BiomeType.Shore, Biome.BiomeType.Tropics }, "Shore", odd).segments;
        PutLuggage("Clown", s[1].segmentParent, 0, 0, 400, false);
        h.Frame(KeyCode.F1);
        var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.Reports, "latest.json"))).RootElement;
        Assert.Equal("Shore>" + odd, doc.GetProperty("map").GetString());
        Assert.Equal("第2段·" + odd, doc.GetProperty("location")[0].GetProperty("segment").GetString());
    }

    // ----- today's variants -----

    [Fact]
    public void Variants_MesaAndRootsNamesCleaned_KnownNameWins_InactiveSegmentReadBySwitch()
    {
        using var h = new Host();
        var b = new[] { Biome.BiomeType.Mesa, Biome.BiomeType.Roots, Biome.BiomeType.Mesa, Biome.BiomeType.Roots, Biome.BiomeType.Roots };
        var s = LoadMap(b, "Mesa", "Roots", "Mesa", "Roots", "Roots").segments.Select(x => x.segmentParent).ToArray();
        // The inactive first segment still reads its NoVariant object as the default. deep-woods
        // is recognised after cleaning. In the third segment TumblerHell wins over the unknown
        // Oddity, and Redwoods Variant in the fourth gives no variant.
        Variant<VariantObject>(s[0], "NoVariant", true);
        s[0].SetActive(false);
        Variant<VariantObject>(s[1], "deep-woods", true);
        Variant<VariantObject>(s[2], "Oddity", true);
        Variant<VariantObject>(s[2], "TumblerHell", true);
        Variant<VariantObject>(s[3], "Redwoods Variant", true);
        // Known by its cleaned name.
        Variant<VariantObject>(s[4], "Oddity", true);
        Variant<VariantObject>(s[4], "Redwoods Clearcut", true);
        h.Frame(KeyCode.F1);
        Assert.Contains("今日: 方山(默认)，森林(幽深密林)，方山(风滚草地狱)，森林，森林(皆伐菌原)（5段）", h.Panel);
    }

    // ----- beams -----

    [Fact]
    public void Beams_HeightAtLeastTen_ColourFromHexWithAlphaOptional_DefaultWhenBad()
    {
        // BeaconHeight 5 is raised to 10. #FF8C00 has no alpha, so alpha is 1 and green is
        // 140/255. #0G0000 has a bad digit and #FFF is too short, so both keep their defaults.
        using var h = new Host("[Visual]", "BeaconHeight = 5", "MandrakeColorHex = #FF8C00", "BugColorHex = #0G0000",
            "BeehiveColorHex = #FFF");
        Assert.Equal(10f, h.Beams[Host.Mandrake].height);
        Assert.Equal(new Color(1f, 140 / 255f, 0f, 1f), h.Beams[Host.Mandrake].color);
        Assert.Equal(new Color(0f, 0.63f, 1f), h.Beams[Host.Bug].color);
        Assert.Equal(new Color(0.69f, 0.15f, 1f), h.Beams[Host.Beehive].color);
    }
}
