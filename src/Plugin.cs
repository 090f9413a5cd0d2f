/*
 * A BepInEx plugin that resizes the small minimap, lowers its closest zoom and remembers the zoom
 * between sessions. Awake binds the config and applies the three Harmony patches. Each frame,
 * Update re-applies size and zoom limits whenever a new Minimap instance appears, then handles
 * hotkeys. Size changes always start from the pivot, position and scale recorded from that
 * instance, so they never build on each other. Zoom is saved by ObserveZoom, which the UpdateMap
 * postfix calls every frame, and restored by writing the game's zoom field directly.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MinimapTuner
{
    /// <summary>
    /// Tunes the small minimap.
    /// Scale: the whole minimap size (ConfigurationManager slider + hotkeys).
    /// Zoom: smaller min zoom (closer) and remembered zoom, for BOTH zoom methods.
    /// Status effect icons move along the edge when the minimap gets bigger.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made under
        /// this id.
        /// </summary>
        public const string ModGuid = "dark.minimaptuner";
        public const string ModName = "Minimap Tuner";
        public const string ModVersion = "1.0.0";
        /// <summary>Vanilla zoom limit, in world map units.</summary>
        internal const float VanillaMinZoom = 0.01f;

        /// <summary>
        /// When false, ApplySize uses scale 1, ApplyZoomLimits puts back the captured engine
        /// minimum, and the patches and hotkeys do nothing.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        // --- Size ---
        internal static ConfigEntry<float> Scale;
        /// <summary>
        /// Added or subtracted per press, so with 0.05 a press takes 1.00 to 1.05.
        /// </summary>
        internal static ConfigEntry<float> ScaleStep;
        internal static ConfigEntry<KeyboardShortcut> ScaleUpKey;
        internal static ConfigEntry<KeyboardShortcut> ScaleDownKey;
        internal static ConfigEntry<bool> MoveStatusEffects;

        // --- Zoom ---
        internal static ConfigEntry<float> CurrentZoom; // remembered automatically
        /// <summary>
        /// MinZoom and MaxZoom may be entered in either order, because ClampZoom sorts them. Only
        /// MinZoom has a change handler. A new MaxZoom takes effect at the next clamp.
        /// </summary>
        internal static ConfigEntry<float> MinZoom;
        internal static ConfigEntry<float> MaxZoom;
        /// <summary>
        /// The setter prefix turns any zoom change into a multiply or divide by 1 + ZoomStep. With
        /// 0.25, a zoom of 0.01 becomes 0.0125 or 0.008.
        /// </summary>
        internal static ConfigEntry<float> ZoomStep;
        internal static ConfigEntry<KeyboardShortcut> ZoomInKey;
        internal static ConfigEntry<KeyboardShortcut> ZoomOutKey;

        internal static ConfigEntry<bool> ShowMessages;

        internal static ManualLogSource Log;

        private Harmony _harmony;
        /// <summary>
        /// Set once after an exception in hotkey handling. Size and zoom hotkeys then stay off
        /// while this plugin instance lives.
        /// </summary>
        private bool _hotkeysBroken;

        // --- size apply state ---
        private static Minimap _sizeAppliedTo;
        /// <summary>
        /// Captured from the Minimap in _sizeAppliedTo the first time ApplySize sees it. Every
        /// apply and RestoreSize return to these values.
        /// </summary>
        private static RectTransform _root;
        private static Vector2 _origPivot;
        private static Vector2 _origPos;
        private static Vector3 _origScale;

        private static RectTransform _statusRoot;
        private static Vector2 _statusOrigPos;
        /// <summary>
        /// The Hud can appear later than the minimap, so Update keeps calling ApplySize until the
        /// status list has been looked up once.
        /// </summary>
        private static bool _statusChecked;

        // --- zoom apply state ---
        private static Minimap _zoomAppliedTo;
        /// <summary>
        /// Holds the vanilla value until the first ApplyZoomLimits captures the real engine
        /// minimum.
        /// </summary>
        private static float _origMinZoom = VanillaMinZoom;
        /// <summary>
        /// Starts at -1 so the first zoom ObserveZoom sees is treated as a change and is not saved
        /// at once.
        /// </summary>
        private static float _lastSeenZoom = -1f;
        private static float _lastZoomChange;
        /// <summary>
        /// True only while ObserveZoom writes CurrentZoom. This stops that write's SettingChanged
        /// from pushing the value back into the map.
        /// </summary>
        private static bool _savingZoom;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Enable the mod. When disabled, the minimap looks and behaves like in the vanilla game");
            ShowMessages = Config.Bind("General", "ShowMessages", true,
                "Show a message in the top left corner when the minimap size is changed with hotkeys");

            // ---------------- Size ----------------

            Scale = Config.Bind("Size", "Scale", 1.0f,
                new ConfigDescription("Minimap size. 1 = vanilla, 1.5 = one and a half times bigger",
                    new AcceptableValueRange<float>(0.5f, 3.0f)));
            ScaleStep = Config.Bind("Size", "ScaleStep", 0.05f,
                new ConfigDescription("How much the size changes per hotkey press",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
            ScaleUpKey = Config.Bind("Size", "ScaleUpKey", new KeyboardShortcut(KeyCode.UpArrow, KeyCode.LeftAlt),
                "Hotkey to make the minimap bigger");
            ScaleDownKey = Config.Bind("Size", "ScaleDownKey", new KeyboardShortcut(KeyCode.DownArrow, KeyCode.LeftAlt),
                "Hotkey to make the minimap smaller");
            MoveStatusEffects = Config.Bind("Size", "MoveStatusEffects", true,
                "Move the status effect icons to the left together with the minimap edge, so a bigger minimap does not cover them");

            // ---------------- Zoom ----------------

            CurrentZoom = Config.Bind("Zoom", "CurrentZoom", VanillaMinZoom,
                new ConfigDescription(
                    "Current minimap zoom: the part of the world map shown on the minimap. Smaller = closer. " +
                    "Changes when you zoom in game and is remembered between sessions. Vanilla default: 0.01",
                    new AcceptableValueRange<float>(0.001f, 1f)));

            MinZoom = Config.Bind("Zoom", "MinZoom", 0.0025f,
                new ConfigDescription(
                    "Closest allowed zoom. Vanilla: 0.01. Smaller values let you zoom in further",
                    new AcceptableValueRange<float>(0.001f, 0.05f)));

            MaxZoom = Config.Bind("Zoom", "MaxZoom", 1f,
                new ConfigDescription(
                    "Farthest allowed zoom. Vanilla: 1 (the whole world)",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            ZoomStep = Config.Bind("Zoom", "ZoomStep", 0.25f,
                new ConfigDescription(
                    "Zoom change per key press. 0.25 = 25%. Vanilla: 0.5",
                    new AcceptableValueRange<float>(0.05f, 1f)));

            ZoomInKey = Config.Bind("Zoom", "ZoomInKey", KeyboardShortcut.Empty,
                "Extra hotkey to zoom the minimap in. The vanilla keys (, and .) keep working");
            ZoomOutKey = Config.Bind("Zoom", "ZoomOutKey", KeyboardShortcut.Empty,
                "Extra hotkey to zoom the minimap out. The vanilla keys (, and .) keep working");

            Scale.SettingChanged += (_, __) => ApplySize();
            MoveStatusEffects.SettingChanged += (_, __) => ApplySize();

            // Only the engine limit is lowered here. The current zoom is left alone.
            MinZoom.SettingChanged += (_, __) => ApplyZoomLimits(false);
            // A CurrentZoom edited by the user, for example in the config manager, is written into
            // the map. A value saved by ObserveZoom is not.
            CurrentZoom.SettingChanged += (_, __) => { if (!_savingZoom) ApplyZoomLimits(true); };

            Enabled.SettingChanged += (_, __) =>
            {
                ApplySize();
                ApplyZoomLimits(true);
            };

            // Each patch is applied on its own, so one that fails is logged and the others still
            // work.
            _harmony = new Harmony(ModGuid);
            TryPatch(typeof(UpdateMapPatch));
            TryPatch(typeof(SmallZoomSetterPatch));
            TryPatch(typeof(LargeZoomSetterPatch));

            Logger.LogInfo(ModName + " " + ModVersion + " loaded. " +
                           "Scale: " + Scale.Value + ", zoom: " + CurrentZoom.Value);
        }

        private void TryPatch(Type patchClass)
        {
            try
            {
                _harmony.CreateClassProcessor(patchClass).Patch();
            }
            catch (Exception e)
            {
                Logger.LogError("Patch " + patchClass.Name + " failed, this part of the mod will not work: " + e.Message);
            }
        }

        private void Update()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                return;
            }

            // _sizeAppliedTo differs after a scene loads a new Minimap, and then the originals are
            // captured again.
            if (_sizeAppliedTo != minimap || (!_statusChecked && Hud.instance != null))
            {
                ApplySize();
            }
            if (_zoomAppliedTo != minimap)
            {
                ApplyZoomLimits(true);
            }

            // Also dispatches the zoom hotkeys on frames with no size key press.
            HandleSizeHotkeys();
        }

        /// <summary>
        /// Puts back the captured layout and engine minimum before removing the patches.
        /// </summary>
        private void OnDestroy()
        {
            RestoreSize();
            if (_zoomAppliedTo != null)
            {
                _zoomAppliedTo.m_minZoom = _origMinZoom;
            }
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        // ------------------------------------------------------------------ size

        private void HandleSizeHotkeys()
        {
            if (_hotkeysBroken || !Enabled.Value || Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                int direction = 0;
                // If both keys are pressed in the same frame, the up key wins.
                if (IsDown(ScaleUpKey.Value))
                {
                    direction = 1;
                }
                else if (IsDown(ScaleDownKey.Value))
                {
                    direction = -1;
                }

                if (direction == 0)
                {
                    HandleZoomHotkeys(Minimap.instance);
                    return;
                }

                // Typing is only checked once a size key matched, so plain frames cost nothing.
                if (IsTyping())
                {
                    return;
                }

                // Limits come from the range declared on Scale, which is 0.5 to 3.
                AcceptableValueRange<float> range = (AcceptableValueRange<float>)Scale.Description.AcceptableValues;
                float value = Mathf.Clamp(Scale.Value + direction * ScaleStep.Value, range.MinValue, range.MaxValue);
                // Rounding to two decimals stops float drift from repeated steps, so 1.1500001
                // becomes 1.15. Setting Value fires SettingChanged, which calls ApplySize.
                Scale.Value = Mathf.Round(value * 100f) / 100f;

                if (ShowMessages.Value)
                {
                    // The message shows the scale as a percent, for example 1.15 as 115%.
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        "Minimap size: " + Mathf.RoundToInt(Scale.Value * 100f) + "%");
                }
            }
            catch (Exception e)
            {
                _hotkeysBroken = true;
                Logger.LogError("Size hotkeys disabled due to an error: " + e);
            }
        }

        internal static void ApplySize()
        {
            try
            {
                Minimap minimap = Minimap.instance;
                if (minimap == null || minimap.m_smallRoot == null)
                {
                    return;
                }

                // Runs for the first use of a Minimap instance. The live values are recorded
                // before anything is changed, so they are the game's own layout.
                if (_sizeAppliedTo != minimap)
                {
                    _root = minimap.m_smallRoot.transform as RectTransform;
                    if (_root == null)
                    {
                        return;
                    }
                    _origPivot = _root.pivot;
                    _origPos = _root.anchoredPosition;
                    _origScale = _root.localScale;
                    _sizeAppliedTo = minimap;

                    // A new minimap may come with a new HUD, so the status list is looked up
                    // again.
                    _statusRoot = null;
                    _statusChecked = false;
                }

                if (!_statusChecked && Hud.instance != null)
                {
                    _statusChecked = true;
                    _statusRoot = Hud.instance.m_statusEffectListRoot;
                    if (_statusRoot != null)
                    {
                        _statusOrigPos = _statusRoot.anchoredPosition;
                    }
                }

                // ---- restore vanilla first ----

                _root.pivot = _origPivot;
                // Resetting to the originals first lets each call apply the current scale from
                // scratch, so repeated calls never compound.
                _root.anchoredPosition = _origPos;
                _root.localScale = _origScale;
                if (_statusRoot != null)
                {
                    _statusRoot.anchoredPosition = _statusOrigPos;
                }

                // A disabled mod, or a scale of 1, leaves the vanilla layout just restored.
                float scale = Enabled.Value ? Scale.Value : 1f;
                if (Mathf.Approximately(scale, 1f))
                {
                    return;
                }

                // ---- put it back, just bigger ----

                Vector2 size = Vector2.Scale(_root.rect.size, new Vector2(_origScale.x, _origScale.y));

                // scale around the top right corner, so the minimap stays where it was
                Vector2 pivot = new Vector2(1f, 1f);
                // anchoredPosition is measured at the pivot. Moving the pivot to (1,1) needs an
                // offset of (1 - old pivot) × size to keep the rect in place. With a pivot of
                // (0.5,0.5) and size 200×200, the offset is (100,100). Scaling then grows the map
                // left and down.
                _root.pivot = pivot;
                _root.anchoredPosition = _origPos + Vector2.Scale(pivot - _origPivot, size);
                _root.localScale = _origScale * scale;

                if (_statusRoot != null && MoveStatusEffects.Value)
                {
                    // This is the extra width in the map's parent units: with size.x 200 and scale
                    // 1.5, it is 100.
                    float amount = size.x * (scale - 1f);
                    float mapScale = _root.parent != null ? _root.parent.lossyScale.x : 1f;
                    // Converts between the two parents' world scales so the shift matches on
                    // screen. With mapScale 2 and statusScale 1, the shift becomes 200. The
                    // threshold avoids dividing by zero.
                    float statusScale = _statusRoot.parent != null ? _statusRoot.parent.lossyScale.x : 1f;
                    if (statusScale > 0.0001f)
                    {
                        amount *= mapScale / statusScale;
                    }
                    // A negative x moves the icons left, by as much as the map's left edge moved.
                    _statusRoot.anchoredPosition = _statusOrigPos + new Vector2(-amount, 0f);
                }
            }
            catch (Exception e)
            {
                Log.LogError("Failed to apply minimap size: " + e);
            }
        }

        /// <summary>
        /// Clearing _sizeAppliedTo makes a later ApplySize record the originals again.
        /// </summary>
        private static void RestoreSize()
        {
            if (_root != null)
            {
                _root.pivot = _origPivot;
                _root.anchoredPosition = _origPos;
                _root.localScale = _origScale;
            }
            if (_statusRoot != null)
            {
                _statusRoot.anchoredPosition = _statusOrigPos;
            }
            _sizeAppliedTo = null;
        }

        // ------------------------------------------------------------------ zoom

        internal static float ClampZoom(float zoom)
        {
            // Sorting allows a MinZoom above MaxZoom. With limits 0.0025 and 1, a zoom of 0.001
            // becomes 0.0025.
            float min = Mathf.Min(MinZoom.Value, MaxZoom.Value);
            float max = Mathf.Max(MinZoom.Value, MaxZoom.Value);
            return Mathf.Clamp(zoom, min, max);
        }

        private static void SetSmallZoomField(Minimap minimap, float zoom)
        {
            // Writes the backing field directly. This skips the SmallZoom setter, so the setter
            // prefix does not step the restored value.
            Traverse.Create(minimap).Field("m_smallZoom").SetValue(zoom);
        }

        internal static void ApplyZoomLimits(bool restoreZoom)
        {
            try
            {
                Minimap minimap = Minimap.instance;
                if (minimap == null)
                {
                    return;
                }

                // A new instance stores its own engine minimum and forces the saved zoom to be
                // restored, whatever the caller passed.
                if (_zoomAppliedTo != minimap)
                {
                    _origMinZoom = minimap.m_minZoom;
                    _zoomAppliedTo = minimap;
                    restoreZoom = true;
                }

                if (!Enabled.Value)
                {
                    minimap.m_minZoom = _origMinZoom;
                    return;
                }

                // lower the engine's own limit
                minimap.m_minZoom = Mathf.Min(_origMinZoom, MinZoom.Value);

                if (restoreZoom)
                {
                    SetSmallZoomField(minimap, ClampZoom(CurrentZoom.Value));
                }
            }
            catch (Exception e)
            {
                Log.LogError("Failed to apply minimap zoom: " + e);
            }
        }

        /// <summary>Remembers the zoom the engine keeps applying.</summary>
        internal static void ObserveZoom(float zoom)
        {
            // Called every UpdateMap frame. A changed value only records the time of the change,
            // so saving waits for the next calls.
            if (!Mathf.Approximately(zoom, _lastSeenZoom))
            {
                _lastSeenZoom = zoom;
                _lastZoomChange = Time.unscaledTime;
                return;
            }

            // Skips the write when the stored value already matches, so config saves do not happen
            // every frame.
            if (Mathf.Approximately(zoom, CurrentZoom.Value))
            {
                return;
            }

            // only save once the zoom has stopped changing for a moment
            if (Time.unscaledTime - _lastZoomChange < 0.5f)
            {
                return;
            }

            _savingZoom = true;
            try
            {
                CurrentZoom.Value = zoom;
            }
            finally
            {
                _savingZoom = false;
            }
        }

        private void HandleZoomHotkeys(Minimap minimap)
        {
            if (!Enabled.Value || Player.m_localPlayer == null)
            {
                return;
            }
            // Zoom hotkeys work only while the small minimap mode is shown.
            if (minimap.m_mode != Minimap.MapMode.Small)
            {
                return;
            }

            int direction = 0;
            // If both keys are pressed, zoom out wins.
            if (IsDown(ZoomOutKey.Value))
            {
                direction = 1;
            }
            else if (IsDown(ZoomInKey.Value))
            {
                direction = -1;
            }

            if (direction == 0 || IsTyping())
            {
                return;
            }

            // While the setter prefix is applied, it replaces this doubling or halving with a step
            // of the configured size in the same direction. In that case only the direction
            // matters.
            float factor = direction > 0 ? 2f : 0.5f;
            minimap.SmallZoom = minimap.SmallZoom * factor;
        }

        // ------------------------------------------------------------------ helpers

        internal static bool IsDown(KeyboardShortcut shortcut)
        {
            // KeyboardShortcut.Empty has no main key, so unbound hotkeys never fire.
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }
            // GetKeyDown is true only in the frame the key goes down, so holding a key does not
            // repeat.
            if (!UnityInput.Current.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            // Every listed modifier must be held. Other keys held at the same time are not checked
            // and do not block the shortcut.
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!UnityInput.Current.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsTyping()
        {
            // True while any console, chat, text input, menu or map text field is active, so
            // hotkeys do not fire while the player is typing.
            return Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || TextInput.IsVisible()
                || Menu.IsVisible()
                || Minimap.InTextInput();
        }
    }
}
