// The host's part, as BepInEx in Valheim does it: loads the plugin, then a world, and plays typed commands as frames.
using System;
using System.Globalization;
using BepInEx.Configuration;
using MinimapTuner;
using UnityEngine;

// Drives the plugin by hand. It adds the plugin, loads a world and plays one frame, then reads
// commands from standard input until "quit" or the end of input. After each command that runs, it
// prints the map root, the status list, the zooms and the saved zoom. The culture is set to
// invariant first, so float.Parse and the printed numbers use a dot.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
Plugin plugin = new GameObject().AddComponent<Plugin>();
World.Load();
PlayerLoop.Frame();
PrintState();

string line;
while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
{
    // The first word picks the command and the trimmed rest is its argument. For "set A.B 1.5",
    // the two splits below give section "A", key "B" and value "1.5".
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string command = words.Length > 0 ? words[0] : "";
    string rest = words.Length > 1 ? words[1].Trim() : "";
    string[] setting = rest.Split(' ', 2);
    string[] name = setting[0].Split('.', 2);
    try
    {
        if (command == "press")
        {
            KeyboardShortcut keys = KeyboardShortcut.Deserialize(rest);
            // The main key and its modifiers are all down in the same single frame, as when a
            // shortcut is pressed.
            PlayerLoop.Frame([keys.MainKey, .. keys.Modifiers]);
        }
        else if (command == "wait")
        {
            // Plays frames of 1/60 s until the time is reached, so "wait 0.5" plays about 30
            // frames.
            PlayerLoop.Run(float.Parse(rest));
        }
        else if (command == "set" && setting.Length == 2 && name.Length == 2)
        {
            plugin.Config[name[0], name[1]].SetSerializedValue(setting[1]);
        }
        else if (command == "map" && (rest == "small" || rest == "large"))
        {
            Minimap.instance.m_mode = rest == "small" ? Minimap.MapMode.Small : Minimap.MapMode.Large;
        }
        else if (command == "chat" && (rest == "on" || rest == "off"))
        {
            Chat.instance.m_focus = rest == "on";
        }
        else
        {
            throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
    {
        System.Console.WriteLine("usage: press KEY [+ MODIFIER] | wait SECONDS | set SECTION.KEY VALUE | map small|large | chat on|off | quit");
        continue;
    }
    PrintState();
}

// Unloads the plugin before the last print, so the final line shows what it leaves behind.
UnityEngine.Object.Destroy(plugin);
PrintState();

static void PrintState()
{
    Minimap minimap = Minimap.instance;
    RectTransform root = (RectTransform)minimap.m_smallRoot.transform;
    System.Console.WriteLine("Scale " + Plugin.Scale.Value + " | pivot " + root.pivot + " pos " + root.anchoredPosition +
        " scale " + root.localScale + " | status " + Hud.instance.m_statusEffectListRoot.anchoredPosition +
        " | small zoom " + minimap.SmallZoom + " large " + minimap.LargeZoom + " min " + minimap.m_minZoom +
        " | CurrentZoom " + Plugin.CurrentZoom.Value);
}
