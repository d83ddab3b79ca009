using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the plug-in as the example does, in a fresh game root, and removes it all afterwards.
/// </summary>
public sealed class Host : IDisposable
{
    // Beam renderers are added in this order.
    public const int Mandrake = 0, Bug = 1, Beehive = 2, Capybara = 3, Bell = 4, Luggage = 5;

    public readonly string Root = Path.Combine(Path.GetTempPath(), "peakfinder-" + Guid.NewGuid().ToString("N"));

    /// <param name="config">Lines of the config file as a user left it before the load.</param>
    public Host(params string[] config)
    {
        if (config.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, config);
        }
        GameHost.Boot(Root);
        Frame();
    }

    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "com.mandrake.bugfinder.cfg");

    public string Config => File.ReadAllText(ConfigPath);

    public string Reports => Path.Combine(Root, "BepInEx", "plugins", "ClownLuggageFinder", "reports");

    public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));

    public BeaconRenderer[] Beams => Resources.FindObjectsOfTypeAll<BeaconRenderer>();

    // What OnGUI drew in the last frame, one label a line.
    public string Panel => string.Join("\n", Engine.Labels.Select(l => l.text));

    public void Frame(params KeyCode[] keys)
    {
        Engine.Hold(keys);
        Engine.RunFrame(1f);
    }

    public void Wait(float seconds)
    {
        Engine.RunFrame(seconds);
    }

    public void Dispose()
    {
        GameHost.Quit();
        Directory.Delete(Root, true);
    }
}
