// Runs the plug-in in the stand-in engine: one frame a line of standard input, 1 s each.
//   map         loads the day's sample map
//   lobby       loads the lobby again
//   F1 Alpha5   the keys held in that frame (KeyCode names); an empty line holds none
// After each frame it prints what OnGUI drew and each beam that GL drew.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        GameHost.Boot(args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory());
        int frame = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            Console.WriteLine("-- frame " + ++frame + (line.Length > 0 ? ": " + line : ""));
            if (line == "map") GameHost.LoadSampleMap();
            else if (line == "lobby") GameHost.LoadLobby();
            else Engine.Hold(ParseKeys(line));
            Engine.RunFrame(1f);
            foreach (var l in Engine.Labels)
            {
                Console.WriteLine("  gui  " + Hex(l.color) + " (" + Num(l.position.x) + ", " + Num(l.position.y) + ") " + l.text);
            }
            // Each beam is the vertical line; its barbs are left out.
            foreach (var b in Engine.Lines.Where(b => b.from.x == b.to.x && b.from.z == b.to.z))
            {
                Console.WriteLine("  beam " + Hex(b.color) + " " + b.from + " -> " + b.to);
            }
        }
        GameHost.Quit();
    }

    private static KeyCode[] ParseKeys(string line)
    {
        return line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(name =>
        {
            if (Enum.TryParse(name, out KeyCode key)) return key;
            Console.Error.WriteLine("unknown key: " + name);
            return KeyCode.None;
        }).ToArray();
    }

    private static string Num(float v)
    {
        return v.ToString("F0", CultureInfo.InvariantCulture);
    }

    private static string Hex(Color c)
    {
        return "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(v * 255)).ToString("X2")));
    }
}
