/*
 * Runs each job end to end. A fresh Host starts from optional config lines, GameHost loads the
 * sample map or a map built for the test, Frame runs one frame with the given keys held, and Wait
 * lets time pass for the auto-scan. Each test then checks what the scan left behind: beam targets
 * and enabled flags, the panel text, the log, the saved config and the report files under Reports.
 * Where a shortcut is pressed again right after F1, an empty Frame comes first, because shortcuts
 * only fire on the frame a key goes down.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>One test a job of shared/JOBS.md, on the example's sample map.</summary>
public class JobTests
{
    /// <summary>
    /// Dated report names are checked against the local date, which is read once when the class
    /// loads.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

    [Fact]
    public void Load_ReadsOrWritesEverySetting_KeepsOneRendererPerCategory_LogsTheKeys()
    {
        // The config starts with only BeaconHeight = 40. Every other line checked below must
        // therefore have been written with its default by the bindings, while the height keeps the
        // file's value.
        using var h = new Host("[Visual]", "BeaconHeight = 40");
        foreach (var line in new[]
        {
            "ScanInterval = 5", "AutoScan = true", "ToggleKey = F7", "RescanKey = F1 + LeftControl", "PanelKey = F1",
            "BeaconHeight = 40", "SwampOnly = false", "GloomOnly = true", "IncludeJesterBells = true", "ClusterRadius = 50",
            "ExportEnabled = true", "CapybaraExcludeFilter = mirage", "ExportTodayMapDetail = true",
            "ShowLuggageBeacons = true", "LuggageColorHex = #FF0033FF", "LuggageNameFilter = clown", "CategoryKey6 = Alpha0"
        })
        {
            Assert.Contains(line, h.Config);
        }
        // The six beam renderers, one per category, all take the file's height of 40 and sit in
        // the DontDestroyOnLoad scene.
        GameHost.LoadSampleMap();
        Assert.Equal(6, h.Beams.Length);
        Assert.All(h.Beams, b => Assert.Equal(40f, b.height));
        Assert.Equal("DontDestroyOnLoad", h.Beams[0].gameObject.scene.name);
        // The rescan key shows as plain F1 in this log line, although the config holds F1 +
        // LeftControl.
        Assert.Contains("F7=全开/关, F1=重扫, F1=面板", h.Log);
    }

    [Fact]
    public void Panel_F1OpensAndScans_AutoScansEveryInterval_F1AgainClosesAndStops()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        // F1 opens the panel and scans at once. The panel gives the map status, today's segments
        // with their variants, and one line per category with its key, state and count.
        h.Frame(KeyCode.F1);
        Assert.Contains("地图: Level_0   已扫描", h.Panel);
        Assert.Contains("今日: 海岸(蛇岩)，雨林(巨柱)，雪山(冰刺)，方山(峭壁仙人掌地狱)，森林(皆伐菌原)，雾沼（6段）", h.Panel);
        Assert.Contains("[5] 曼德拉草   <color=#7CFC00>开</color>   共 2", h.Panel);
        Assert.Contains("[9] 钟塔   <color=#7CFC00>开</color>   共 2", h.Panel);
        Assert.Contains("[0] 小丑行李   <color=#7CFC00>开</color>   共 2：第1段·海岸(蛇岩)、第3段·雪山(冰刺)，已开1", h.Panel);

        // This mandrake has no parent but is found by its Mandrake component. With the default
        // ScanInterval of 5, four frames leave the count at 2 and the fifth brings the rescan.
        GameHost.Put<Mandrake>("Mandrake", null, 500, 0, 500);
        for (int i = 0; i < 4; i++) h.Frame();
        Assert.Equal(2, h.Beams[Host.Mandrake].targets.Count);
        h.Frame();
        Assert.Equal(3, h.Beams[Host.Mandrake].targets.Count);

        // Closing the panel drops its labels and stops the auto-scan, so the next mandrake is not
        // found in ten frames and the beams keep the last result.
        h.Frame(KeyCode.F1);
        Assert.Empty(Engine.Labels);
        GameHost.Put<Mandrake>("Mandrake", null, -500, 0, 500);
        for (int i = 0; i < 10; i++) h.Frame();
        Assert.Equal(3, h.Beams[Host.Mandrake].targets.Count);
    }

    [Fact]
    public void OutsideMap_StatusSaysSo_ResultsBeamsAndLuggageStateAreCleared()
    {
        using var h = new Host();
        var map = GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        // With initialized cleared, the map counts as not entered. The empty frame ends the F1
        // press so that the following Ctrl+F1 rescans.
        map.initialized = false;
        h.Frame();
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        Assert.Contains("地图: -   未进入地图（请先进入每日远征）", h.Panel);
        Assert.DoesNotContain("今日", h.Panel);
        // The luggage line stays on the panel with count 0, every beam loses its targets, and no
        // beam lines are drawn.
        Assert.Contains("[0] 小丑行李   <color=#7CFC00>开</color>   共 0", h.Panel);
        Assert.All(h.Beams, b => Assert.Empty(b.targets));
        Assert.Empty(Engine.Lines);

        // Back on the map, the same luggage is new to the cleared session and exported again.
        Directory.Delete(h.Reports, true);
        map.initialized = true;
        h.Frame();
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        Assert.True(File.Exists(Path.Combine(h.Reports, "latest.json")));
    }

    [Fact]
    public void Items_ByTypeAndItemName_HeldSkipped_NearHitsMergedToTheHighest_OneLogLineEach()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        // Near mandrake hits merge into their highest point. Only two targets remain, and the log,
        // one line per kept target, never reaches #3.
        Assert.Equal(new[] { new Vector3(30, 8, 20), new Vector3(0, 3, 1610) }, h.Beams[Host.Mandrake].targets);
        Assert.Equal(new[] { new Vector3(20, 1, 2010) }, h.Beams[Host.Bug].targets);
        Assert.Equal(new[] { new Vector3(50, 20, 400), new Vector3(-60, 0, 420) }, h.Beams[Host.Beehive].targets);
        Assert.Contains("[Info   :PEAK Finder] [PEAKFinder] 曼德拉草 #1 'Mandrake (Mandrake)' (30, 8, 20)", h.Log);
        // Honey counts under the beehive category by its item name.
        Assert.Contains("蜂巢·蜂蜜 #2 'Item (Honey)' (-60, 0, 420)", h.Log);
        Assert.DoesNotContain("曼德拉草 #3", h.Log);
    }

    [Fact]
    public void Capybaras_RealOnesAndLandmarks_MirageFakeRejected_LandmarkBesideARealOneDropped()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        // Of the landmarks, one is suppressed because its segment already has a real capybara, and
        // Oasis (1) is excluded as a Mirage fake; both are reported in one log line.
        Assert.Equal(new[] { new Vector3(0, 5, 810), new Vector3(0, 0, 1210) }, h.Beams[Host.Capybara].targets);
        Assert.Contains("地标压制 1 个（段内有真卡皮巴拉）；地标排除: Oasis (1)(Mirage幻影)", h.Log);
    }

    [Fact]
    public void BellTowers_NamedInTheSwampPlusJesterBells()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        // The named tower in the swamp comes first, then the JesterBells object, which the log
        // numbers #2 under its own name.
        Assert.Equal(new[] { new Vector3(0, 30, 2050), new Vector3(-80, 0, 2000) }, h.Beams[Host.Bell].targets);
        Assert.Contains("钟塔 #2 'JesterBells'", h.Log);
    }

    [Fact]
    public void ClownLuggage_LabelledBySegmentAndVariant_CountedWithOpened_ScannedWhileHidden()
    {
        using var h = new Host();
        var map = GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        Assert.Equal(new[] { new Vector3(-20, 0, 30), new Vector3(10, 0, 820) }, h.Beams[Host.Luggage].targets);

        // Alpha0 turns the luggage beams off, but the auto-scan still counts luggage. The new
        // closed one makes segment 1 ×2 and the total 3, while the beam list stays empty.
        h.Frame(KeyCode.Alpha0);
        GameHost.PutLuggage("Clown Luggage", map.segments[0].segmentParent, 5, 0, 5, false);
        h.Wait(5);
        Assert.Contains("[0] 小丑行李   <color=#A0A0A0>关</color>   共 3：第1段·海岸(蛇岩)×2、第3段·雪山(冰刺)，已开1", h.Panel);
        Assert.Empty(h.Beams[Host.Luggage].targets);
    }

    [Fact]
    public void LuggageReport_TextAndJsonWithoutCoordinates_RewrittenWhenTheResultChanges()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        // Each luggage is listed by number with its segment and state. The JSON holds the count
        // and a tally per segment, and neither file holds a coordinate such as the 820 of the
        // second luggage.
        string txt = File.ReadAllText(Path.Combine(h.Reports, "clown_luggage_" + Today + ".txt"));
        string json = File.ReadAllText(Path.Combine(h.Reports, "clown_luggage_" + Today + ".json"));
        Assert.Contains(string.Join(Environment.NewLine, "小丑行李 #2:", "  位置: 第3段·雪山(冰刺)", "  状态: 已打开"), txt);
        Assert.Equal(json, File.ReadAllText(Path.Combine(h.Reports, "latest.json")));
        var doc = JsonDocument.Parse(json).RootElement;
        Assert.Equal(2, doc.GetProperty("num").GetInt32());
        Assert.Equal(1, doc.GetProperty("segments").GetProperty("雪山(冰刺)").GetInt32());
        Assert.DoesNotContain("820", txt + json);

        // An unchanged result does not rewrite latest.json. Opening the closed luggage changes the
        // result, so the file returns with that segment marked open.
        File.Delete(Path.Combine(h.Reports, "latest.json"));
        h.Wait(5);
        Assert.False(File.Exists(Path.Combine(h.Reports, "latest.json")));
        UnityEngine.Object.FindObjectsOfType<Luggage>().First(l => l.displayName == "Clown Luggage" && !l.IsOpen).IsOpen = true;
        h.Wait(5);
        Assert.Contains("\"location\":[{\"segment\":\"第1段·海岸(蛇岩)\",\"open\":true}", File.ReadAllText(Path.Combine(h.Reports, "latest.json")));
    }

    [Fact]
    public void TodaysOrder_FromProgressTitlesOrLocalisedTitles_ElseFromSegmentBiomes()
    {
        using var h = new Host();
        var biomes = new[] { Biome.BiomeType.Alpine, Biome.BiomeType.Shore, Biome.BiomeType.Swamp };
        // The empty third title is filled from its localized title. The panel then follows the
        // titles Beach, Snow, Swamp, not the segment biomes Alpine, Shore, Swamp.
        GameHost.LoadMap(biomes, "Beach", "Snow", "");
        UnityEngine.Object.FindObjectOfType<MountainProgressHandler>().progressPoints[2].localizedTitle = "Swamp";
        h.Frame(KeyCode.F1);
        Assert.Contains("今日: 海岸，雪山，雾沼（3段）", h.Panel);

        // A map without progress titles falls back to the biome order of its segments.
        GameHost.LoadMap(biomes);
        h.Frame();
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        Assert.Contains("今日: 雪山，海岸，雾沼（3段）", h.Panel);

        // A handler that comes up after the first scan of a later map is still read.
        GameHost.Put<MountainProgressHandler>("MountainProgress", null, 0, 0, 0).progressPoints =
            new[] { "Beach", "Snow", "Swamp" }.Select(t => new MountainProgressHandler.ProgressPoint { title = t }).ToArray();
        h.Wait(5);
        Assert.Contains("今日: 海岸，雪山，雾沼（3段）", h.Panel);
    }

    [Fact]
    public void TodaysVariants_OnThePanelAndExported_AgainOnlyWhenAVariantResolves()
    {
        using var h = new Host();
        var map = GameHost.LoadSampleMap();
        // The alpine segment and its first BiomeVariant object are off before the first scan, so
        // that segment shows with no variant.
        var alpine = map.segments[2].segmentParent;
        alpine.SetActive(false);
        alpine.GetComponentsInChildren<BiomeVariant>(true)[0].gameObject.SetActive(false);
        h.Frame(KeyCode.F1);
        Assert.Contains("今日: 海岸(蛇岩)，雨林(巨柱)，雪山，方山(峭壁仙人掌地狱)，森林(皆伐菌原)，雾沼（6段）", h.Panel);
        // The fourth exported segment carries its label and raw variant name, and a dated copy is
        // written beside latest.
        string latest = Path.Combine(h.Reports, "today_map_latest.json");
        var seg = JsonDocument.Parse(File.ReadAllText(latest)).RootElement.GetProperty("segments")[3];
        Assert.Equal("第4段·方山(峭壁仙人掌地狱)", seg.GetProperty("label").GetString());
        Assert.Equal("CactusHell", seg.GetProperty("variant").GetString());
        Assert.True(File.Exists(Path.Combine(h.Reports, "today_map_" + Today + ".json")));

        // An unchanged result is not exported again. Once the variant object is active, the next
        // auto-scan resolves it and rewrites latest.
        File.Delete(latest);
        h.Wait(5);
        Assert.False(File.Exists(latest));
        alpine.GetComponentsInChildren<BiomeVariant>(true)[0].gameObject.SetActive(true);
        h.Wait(5);
        Assert.Contains("雪山(冰刺)", h.Panel);
        Assert.Contains("\"variant\":\"Spiky\"", File.ReadAllText(latest));
    }

    [Fact]
    public void Rescan_CtrlF1ScansAndForcesTheTodayExport_WithoutOpeningThePanel()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        // Ctrl+F1 scans without opening the panel, so no labels are drawn, yet the targets are
        // already in.
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        Assert.Empty(Engine.Labels);
        Assert.Equal(2, h.Beams[Host.Mandrake].targets.Count);
        string latest = Path.Combine(h.Reports, "today_map_latest.json");
        // After latest is deleted, a second Ctrl+F1 writes it again although nothing changed, and
        // the panel-open log message never appears.
        File.Delete(latest);
        h.Frame();
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        Assert.True(File.Exists(latest));
        Assert.DoesNotContain("面板开启，开始扫描", h.Log);
    }

    [Fact]
    public void AllBeams_F7TurnsAllOffWhenAnyIsOn_ElseAllOn_AndSavesThem()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        h.Frame(KeyCode.F1);
        // Alpha5 turns the first beam off. F7 sees the other five still on and turns all six off,
        // saving six false flags; the next F7, with none on, turns all on.
        h.Frame(KeyCode.Alpha5);
        h.Frame(KeyCode.F7);
        Assert.All(h.Beams, b => Assert.False(b.enabled));
        Assert.Empty(Engine.Lines);
        Assert.Equal(6, Regex.Matches(h.Config, @"Show\w+Beacons = false").Count);
        h.Frame();
        h.Frame(KeyCode.F7);
        Assert.All(h.Beams, b => Assert.True(b.enabled));
        Assert.Equal(6, Regex.Matches(h.Config, @"Show\w+Beacons = true").Count);
    }

    [Fact]
    public void OneCategory_NumberKeysToggleWhileThePanelIsOpen_NothingWhenClosed()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        // A number key does nothing before the panel opens. Beams are ordered by keys 5, 6, 7, 8,
        // 9, 0, so keys[i] switches off beam i, its label and its saved flag.
        h.Frame(KeyCode.Alpha5);
        Assert.True(h.Beams[Host.Mandrake].enabled);
        h.Frame(KeyCode.F1);
        var keys = new[] { KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0 };
        for (int i = 0; i < keys.Length; i++)
        {
            h.Frame(keys[i]);
            Assert.Equal(i + 1, h.Beams.Count(b => !b.enabled));
            Assert.False(h.Beams[i].enabled);
        }
        Assert.DoesNotContain(Engine.Labels, l => l.text == "曼德拉");
        Assert.Contains("ShowMandrakeBeacons = false", h.Config);
    }

    [Fact]
    public void Beams_AVerticalLineWithTwoBarbsInTheCategoryColour_LabelsOnlyInFrontOfTheCamera()
    {
        using var h = new Host();
        var map = GameHost.LoadMap(new[] { Biome.BiomeType.Shore });
        GameHost.Put<Mandrake>("Mandrake", map.segments[0].segmentParent, 10, 0, 5);
        GameHost.Put<Mandrake>("Mandrake", null, 0, 0, -400);
        h.Frame(KeyCode.F1);
        var green = new Color(0, 1, 0, 1);
        // Each target draws three lines in its category colour: a vertical line up 150, the
        // default height, and two barbs of length 6 across its top, along x and along z. Two
        // targets give six lines, but only the one in front of the camera gets a label, not the
        // one at z = -400.
        var lines = Engine.Lines.Take(3).Select(l => (l.color, l.from, l.to));
        Assert.Equal(new[]
        {
            (green, new Vector3(10, 0, 5), new Vector3(10, 150, 5)),
            (green, new Vector3(7, 150, 5), new Vector3(13, 150, 5)),
            (green, new Vector3(10, 150, 2), new Vector3(10, 150, 8))
        }, lines);
        Assert.Equal(6, Engine.Lines.Count);
        var label = Assert.Single(Engine.Labels, l => l.text == "曼德拉");
        Assert.Equal(green, label.color);
    }

    [Fact]
    public void SceneChange_SingleLoadClearsResultsAndBeams_AdditiveKeepsThem()
    {
        using var h = new Host();
        GameHost.LoadSampleMap();
        // An additive load leaves the results alone, while a single load of the lobby clears every
        // beam's targets.
        h.Frame(KeyCode.LeftControl, KeyCode.F1);
        SceneManager.LoadScene("Extra", LoadSceneMode.Additive);
        Assert.Equal(2, h.Beams[Host.Mandrake].targets.Count);
        SceneManager.LoadScene(GameHost.LobbyScene, LoadSceneMode.Single);
        Assert.All(h.Beams, b => Assert.Empty(b.targets));
    }
}
