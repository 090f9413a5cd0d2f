/*
 * Tests the minimap plugin end to end against the stubs. The constructor points the config folder
 * at a fresh temporary directory, clears the shared log and starts plugin and world, and Dispose
 * destroys the plugin so its OnDestroy runs. Each test sets config values or plays frames with
 * keys down, then reads the map root, status list, zooms and messages back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MinimapTuner;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test loads the plugin as BepInEx does, with a config file of its own, in a new world of the game stand-in,
/// and unloads it at the end; the tests of one class never run in parallel.
/// </summary>
public class JobTests : IDisposable
{
    private readonly string _configPath = Directory.CreateTempSubdirectory().FullName;
    private Plugin _plugin;

    private static Minimap Map => Minimap.instance;
    private static RectTransform Root => (RectTransform)Map.m_smallRoot.transform;
    private static Vector2 Status => Hud.instance.m_statusEffectListRoot.anchoredPosition;

    public JobTests()
    {
        // Must come before Start, because the BaseUnityPlugin constructor reads Paths.ConfigPath
        // to place the file, so no saved values carry over between tests.
        Paths.ConfigPath = _configPath;
        ManualLogSource.Lines.Clear();
        Start();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_plugin);
    }

    private void Start()
    {
        _plugin = new GameObject().AddComponent<Plugin>();
        World.Load();
        PlayerLoop.Frame();
    }

    private static void AssertRoot(float pivot, float position, float scale)
    {
        Assert.Equal(new[] { pivot, pivot, position, position, scale },
            new[] { Root.pivot.x, Root.pivot.y, Root.anchoredPosition.x, Root.anchoredPosition.y, Root.localScale.x });
    }

    [Fact]
    public void Load_BindsEverySettingPatchesTheMinimapAndLogs()
    {
        string file = File.ReadAllText(Path.Combine(_configPath, "dark.minimaptuner.cfg"));
        foreach (string key in new[] { "Enabled", "ShowMessages", "Scale", "ScaleStep", "ScaleUpKey", "ScaleDownKey",
                     "MoveStatusEffects", "CurrentZoom", "MinZoom", "MaxZoom", "ZoomStep", "ZoomInKey", "ZoomOutKey" })
        {
            Assert.Contains("\n" + key + " = ", file);
        }
        Assert.Equal(new[] { "UpdateMap", "set_LargeZoom", "set_SmallZoom" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Contains("[Info: Minimap Tuner] Minimap Tuner 1.0.0 loaded. Scale: 1, zoom: 0.01", ManualLogSource.Lines);
    }

    [Fact]
    public void Scale_KeepsTheTopRightCornerAndOneGivesVanillaBack()
    {
        Plugin.Scale.Value = 1.5f;
        // The vanilla root sits at -130 with a 240 box and centre pivot, so its top right corner
        // is at -130 + 120 = -10. With pivot 1 that corner stays at -10 at any scale.
        AssertRoot(1f, -10f, 1.5f);

        Plugin.Scale.Value = 1f;
        AssertRoot(0.5f, -130f, 1f);
    }

    [Fact]
    public void SizeHotkeys_StepTheScaleAndShowTheSize()
    {
        PlayerLoop.Frame(KeyCode.UpArrow, KeyCode.LeftAlt);

        Assert.Equal(1.05f, Plugin.Scale.Value);
        Assert.Equal(1.05f, Root.localScale.x);
        Assert.Equal("Minimap size: 105%", Player.m_localPlayer.m_lastMessage);
    }

    [Fact]
    public void SizeHotkeys_DoNothingWhileTypingWithoutPlayerOrPastTheRange()
    {
        Chat.instance.m_focus = true;
        PlayerLoop.Frame(KeyCode.UpArrow, KeyCode.LeftAlt);
        Chat.instance.m_focus = false;
        Player player = Player.m_localPlayer;
        Player.m_localPlayer = null;
        PlayerLoop.Frame(KeyCode.UpArrow, KeyCode.LeftAlt);
        Assert.Equal(1f, Plugin.Scale.Value);

        Player.m_localPlayer = player;
        Plugin.ShowMessages.Value = false;
        Plugin.ScaleStep.Value = 0.5f;
        // With a step of 0.5, the first press takes 1 to 0.5 and the second leaves it there.
        PlayerLoop.Frame(KeyCode.DownArrow, KeyCode.LeftAlt);
        PlayerLoop.Frame(KeyCode.DownArrow, KeyCode.LeftAlt);
        Assert.Equal(0.5f, Plugin.Scale.Value);
        Assert.Null(player.m_lastMessage);
    }

    [Fact]
    public void StatusEffects_MoveLeftByTheGrowthInTheirOwnCanvasScale()
    {
        Plugin.Scale.Value = 1.5f;
        // The map grows by 240 × 0.5 = 120 units in its canvas of scale 1. That is 120 / 0.5 = 240
        // units in the HUD canvas of scale 0.5, so the list moves from -280 to -520.
        Assert.Equal(new Vector2(-520f, -20f), Status);

        Plugin.MoveStatusEffects.Value = false;
        Assert.Equal(new Vector2(-280f, -20f), Status);
    }

    [Fact]
    public void Zoom_GoesCloserInSmallStepsWithinTheLimits()
    {
        Assert.Equal(0.0025f, Map.m_minZoom);
        // The stub's Update halves the zoom on Comma, 0.01 to 0.005, yet 0.008 is expected, so the
        // patched SmallZoom setter makes the step smaller.
        PlayerLoop.Frame(KeyCode.Comma);
        Assert.Equal(0.008f, Map.SmallZoom, 0.000001f);

        Plugin.MinZoom.Value = 0.007f;
        Assert.Equal(0.007f, Map.m_minZoom);
        // Another step in from 0.008 would pass the new minimum of 0.007, so the zoom stops there.
        PlayerLoop.Frame(KeyCode.Comma);
        Assert.Equal(0.007f, Map.SmallZoom);

        Plugin.MaxZoom.Value = 0.05f;
        Plugin.ZoomStep.Value = 1f;
        for (int i = 0; i < 3; i++)
        {
            PlayerLoop.Frame(KeyCode.Period);
        }
        Assert.Equal(0.05f, Map.SmallZoom);
    }

    [Fact]
    public void Zoom_IsSavedAfterHalfASecondStillAndRestoredAtTheNextStart()
    {
        PlayerLoop.Frame(KeyCode.Comma);
        // About 18 frames is under half a second since the zoom changed, so 0.01 is still saved.
        // The next 0.3 s passes that mark and 0.008 is saved.
        PlayerLoop.Run(0.3f);
        Assert.Equal(0.01f, Plugin.CurrentZoom.Value);
        PlayerLoop.Run(0.3f);
        Assert.Equal(0.008f, Plugin.CurrentZoom.Value, 0.000001f);

        UnityEngine.Object.Destroy(_plugin);
        // The new plugin reads CurrentZoom from the same file, so the small map starts at 0.008
        // rather than the world's 0.01.
        Start();
        Assert.Equal(0.008f, Map.SmallZoom, 0.000001f);

        Plugin.CurrentZoom.Value = 0.02f;
        Assert.Equal(0.02f, Map.SmallZoom);
    }

    [Fact]
    public void ZoomHotkeys_StepTheSmallMapButNotTheLargeOneNorWhileTyping()
    {
        Plugin.ZoomInKey.Value = new KeyboardShortcut(KeyCode.PageUp);
        Plugin.ZoomOutKey.Value = new KeyboardShortcut(KeyCode.PageDown);
        PlayerLoop.Frame(KeyCode.PageUp);
        Assert.Equal(0.008f, Map.SmallZoom, 0.000001f);

        Chat.instance.m_focus = true;
        // Chat focus blocks the zoom out, and large mode leaves the small zoom alone, so it stays
        // at 0.008.
        PlayerLoop.Frame(KeyCode.PageDown);
        Chat.instance.m_focus = false;
        Map.m_mode = Minimap.MapMode.Large;
        PlayerLoop.Frame(KeyCode.PageDown);
        Assert.Equal(0.008f, Map.SmallZoom, 0.000001f);

        Map.m_mode = Minimap.MapMode.Small;
        PlayerLoop.Frame(KeyCode.PageDown);
        Assert.Equal(0.01f, Map.SmallZoom, 0.000001f);
    }

    [Fact]
    public void LargeMap_StopsAtTheVanillaLimit()
    {
        Map.m_mode = Minimap.MapMode.Large;
        for (int i = 0; i < 4; i++)
        {
            // Four halvings from 0.1 would reach 0.00625, but the large map stops at 0.01 even
            // while m_minZoom is 0.0025.
            PlayerLoop.Frame(KeyCode.Comma);
        }
        Assert.Equal(0.01f, Map.LargeZoom);
    }

    [Fact]
    public void Enabled_OffGivesVanillaBackAndOnAppliesAgain()
    {
        Plugin.Scale.Value = 1.5f;
        Plugin.Enabled.Value = false;
        AssertRoot(0.5f, -130f, 1f);
        Assert.Equal(new Vector2(-280f, -20f), Status);
        Assert.Equal(0.01f, Map.m_minZoom);
        // With the plugin off, Period doubles the zoom as the stub does, from 0.01 to 0.02.
        PlayerLoop.Frame(KeyCode.Period);
        Assert.Equal(0.02f, Map.SmallZoom);

        Plugin.Enabled.Value = true;
        AssertRoot(1f, -10f, 1.5f);
        Assert.Equal(0.0025f, Map.m_minZoom);
        PlayerLoop.Frame(KeyCode.Period);
        Assert.Equal(0.0125f, Map.SmallZoom, 0.000001f);
    }

    [Fact]
    public void Unload_RestoresTheMinimapAndRemovesThePatches()
    {
        Plugin.Scale.Value = 1.5f;
        // Under the stub, OnDestroy runs at once, so the vanilla layout is checked straight after.
        // Dispose then finds the plugin no longer live and does nothing.
        UnityEngine.Object.Destroy(_plugin);

        AssertRoot(0.5f, -130f, 1f);
        Assert.Equal(new Vector2(-280f, -20f), Status);
        Assert.Equal(0.01f, Map.m_minZoom);
        PlayerLoop.Frame(KeyCode.Period);
        Assert.Equal(0.02f, Map.SmallZoom);
    }
}
