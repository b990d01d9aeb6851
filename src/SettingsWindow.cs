/*
 * Draws a draggable, semi-transparent settings panel with four tabs and writes every control's
 * value straight back into the addon's options object. Draw is called each GUI pass: it lazily
 * builds styles, fits the window to the screen and hands the body to DrawContents, which calls the
 * active tab's method. The shared Slider and Cycle helpers draw labelled rows. Any value edited
 * inside a tab body triggers addon.SettingsChanged. While the cursor is over the open window, ship
 * controls are locked, and Unlock or Dispose releases that lock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeploymentSounds
{
    // Semi-transparent, individually rendered clickable KSP window.
    // Avoid using Unity's built-in window chrome as the visual background.

    internal sealed class SettingsWindow
    {
        /// <summary>
        /// Key under which the control lock is set and removed, so Unlock only clears this panel's
        /// own lock.
        /// </summary>
        private const string LockId = "DeploymentSounds.Settings";

        private readonly DeploymentSoundsAddon addon;

        private readonly Localization locale;

        /// <summary>
        /// Snapshot of the catalog's categories taken at construction; the Mechanisms and Advanced
        /// tabs index into it.
        /// </summary>
        private readonly List<Category> categories;

        /// <summary>
        /// Index 0 is the empty entry, which stands for a category's default profile; catalog
        /// profile names follow it in ordinal order.
        /// </summary>
        private readonly List<string> profiles =
            new List<string> { "" };

        /// <summary>
        /// Instance ID of the addon, used as the IMGUI window ID so it stays the same on every
        /// call.
        /// </summary>
        private readonly int windowId;

        private Texture2D background;

        private GUIStyle window;

        private GUIStyle heading;

        private GUIStyle smallButton;

        /// <summary>
        /// Position persists between frames so dragging sticks; only the size is recomputed in
        /// Draw.
        /// </summary>
        private Rect rect;

        private Vector2 scroll;

        /// <summary>
        /// Index into Tabs; DrawContents switches on it.
        /// </summary>
        private int tab;

        /// <summary>
        /// Index into categories for the category whose profile the Advanced tab edits; Cycle keeps
        /// it in range.
        /// </summary>
        private int managedCategory;

        /// <summary>
        /// Set by the first Reset click; a second click restores defaults, and switching tabs
        /// clears it.
        /// </summary>
        private bool resetPending;

        /// <summary>
        /// Tracks whether the control lock is held, so it is set once on entry rather than every
        /// frame and Unlock does nothing when no lock is held.
        /// </summary>
        private bool inputLocked;

        private static readonly string[] Tabs =
        {
            "General",
            "Mechanisms",
            "Audio",
            "Advanced",
        };

        private Settings S => addon.Options;

        /// <summary>
        /// Looks up a localized string for the currently selected language, so a language switch
        /// takes effect on the next draw.
        /// </summary>
        private string T(string key) =>
            locale.Get(key, S.Language);

        public SettingsWindow(
            DeploymentSoundsAddon addon,
            Catalog catalog,
            Localization locale)
        {
            this.addon = addon;
            this.locale = locale;
            categories = new List<Category>(
                catalog.Categories.Values);
            profiles.AddRange(catalog.Profiles.Keys);
            profiles.Sort(StringComparer.Ordinal);
            windowId = addon.GetInstanceID();

            // Starts near the top-right corner; on a 1920-wide screen x is 1480, and on screens
            // narrower than 444 the Max keeps x at 4.
            rect = new Rect(
                Mathf.Max(4, Screen.width - 440),
                52f,
                418f,
                390f);
        }

        /// <summary>
        /// GUI.skin is only usable during a GUI call, so Draw builds these styles on first use
        /// instead of the constructor doing it.
        /// </summary>
        private void CreateStyles()
        {
            background = new Texture2D(
                1,
                1,
                TextureFormat.RGBA32,
                false);

            // A single pixel stretched over the window gives a flat dark fill at 0.9 alpha, which
            // is what makes the panel semi-transparent.
            background.SetPixel(
                0,
                0,
                new Color(
                    0.018f,
                    0.021f,
                    0.024f,
                    0.900f));

            // Uploads without mipmaps and drops the CPU-side copy, since the pixel is never read
            // back.
            background.Apply(false, true);

            window = new GUIStyle(GUI.skin.window)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                padding = new RectOffset(
                    12,
                    12,
                    27,
                    10),
            };

            // Every state gets the same texture, so the window looks identical whether focused,
            // active or not.
            window.normal.background = background;
            window.onNormal.background = background;
            window.focused.background = background;
            window.onFocused.background = background;
            window.active.background = background;
            window.onActive.background = background;

            window.normal.textColor = Color.white;
            window.focused.textColor = Color.white;
            window.onNormal.textColor = Color.white;
            window.onFocused.textColor = Color.white;

            heading = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
            };

            smallButton = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12,
            };
        }

        public void Draw()
        {
            if (window == null)
                CreateStyles();

            // Caps the size at 418 by 390 but shrinks it on small screens to keep a 4-pixel margin
            // on each side.
            var width = Mathf.Min(
                418f,
                Screen.width - 8f);

            var height = Mathf.Min(
                390f,
                Screen.height - 8f);

            rect.width = width;
            rect.height = height;

            // Clamping after the resize pulls a window dragged partly off-screen, or left there by
            // a resolution change, back inside the 4-pixel margin.
            rect.x = Mathf.Clamp(
                rect.x,
                4,
                Screen.width - width - 4);

            rect.y = Mathf.Clamp(
                rect.y,
                4,
                Screen.height - height - 4);

            rect = GUILayout.Window(
                windowId,
                rect,
                DrawContents,
                "Deployment Sounds",
                window,
                GUILayout.Width(width),
                GUILayout.Height(height));

            // Input.mousePosition counts y from the bottom while GUI rects count from the top;
            // with a 1080-high screen a mouse y of 100 becomes 980.
            var mousePosition = new Vector2(
                Input.mousePosition.x,
                Screen.height - Input.mousePosition.y);

            // Locking depends on the addon reporting the window open, so a hovered rect alone
            // never blocks controls.
            bool inInteractiveArea =
                addon.WindowOpen
                && rect.Contains(mousePosition);

            if (inInteractiveArea)
            {
                if (!inputLocked)
                {
                    InputLockManager.SetControlLock(
                        ControlTypes.ALL_SHIP_CONTROLS,
                        LockId);

                    inputLocked = true;
                }
            }
            else
            {
                Unlock();
            }
        }

        private void DrawContents(int id)
        {
            // Drawn in window-local coordinates in the title bar; the drag strip below stops 40
            // pixels short of the right edge so it never covers this button.
            if (GUI.Button(
                new Rect(
                    rect.width - 34,
                    3,
                    25,
                    21),
                "×",
                smallButton))
            {
                addon.CloseWindow();
            }

            GUILayout.BeginHorizontal();

            for (int index = 0;
                 index < Tabs.Length;
                 index++)
            {
                bool selected = index == tab;

                // A toggle with button style acts as a tab; only a click on an unselected tab
                // switches, resetting scroll, disarming a pending reset and stopping any preview.
                bool clicked = GUILayout.Toggle(
                    selected,
                    T(Tabs[index]),
                    smallButton,
                    GUILayout.Height(24));

                if (clicked && !selected)
                {
                    tab = index;
                    scroll = Vector2.zero;
                    resetPending = false;

                    addon.StopPreview();
                }
            }

            GUILayout.EndHorizontal();

            // The 65 pixels subtracted leave room for the title padding and the tab row.
            scroll = GUILayout.BeginScrollView(
                scroll,
                GUILayout.Height(
                    rect.height - 65));

            // Clearing GUI.changed here means tab and close clicks above never count as a settings
            // edit; only controls inside the tab body trigger SettingsChanged.
            bool previousGuiChanged = GUI.changed;
            GUI.changed = false;

            switch (tab)
            {
                case 0:
                    General();
                    break;

                case 1:
                    Mechanisms();
                    break;

                case 2:
                    Audio();
                    break;

                case 3:
                    Advanced();
                    break;
            }

            if (GUI.changed)
                addon.SettingsChanged();

            // Restores any change flag set before this window ran, so outer GUI code still sees
            // it.
            GUI.changed |= previousGuiChanged;

            GUILayout.EndScrollView();

            // Called after all controls so they get their clicks first; the rest of the top strip
            // then drags the window.
            GUI.DragWindow(
                new Rect(
                    0,
                    0,
                    rect.width - 40,
                    24));
        }

        private void General()
        {
            S.Enabled = GUILayout.Toggle(
                S.Enabled,
                T("Enabled"));

            S.Muted = GUILayout.Toggle(
                S.Muted,
                T("Mute"));

            // Range 0 to 5 is shown by Slider as 0 to 500 percent.
            S.Master = Slider(
                "Master",
                S.Master,
                0f,
                5f);

            S.Distance = Slider(
                "Distance",
                S.Distance,
                10f,
                500f,
                "m",
                1f);

            // The slider yields fractional values; rounding keeps Voices a whole number from 1 to
            // 24, shown unscaled.
            S.Voices = Mathf.RoundToInt(
                Slider(
                    "Voices",
                    S.Voices,
                    1f,
                    24f,
                    "",
                    1f));

            GUILayout.BeginHorizontal();

            GUILayout.Label(T("Language"));

            // Any language other than "ru" displays as English, and clicking switches it to "ru";
            // clicking while it is "ru" switches it to "en-us".
            if (GUILayout.Button(
                S.Language == "ru"
                    ? "Русский"
                    : "English",
                smallButton,
                GUILayout.Width(100)))
            {
                S.Language =
                    S.Language == "ru"
                        ? "en-us"
                        : "ru";

                addon.SettingsChanged();
            }

            GUILayout.EndHorizontal();
        }

        private void Mechanisms()
        {
            foreach (var category in categories)
            {
                // Each category's per-mechanism options are looked up by ID and edited through the
                // controls below.
                var settings =
                    S.For(category.Id);

                GUILayout.BeginVertical(
                    GUI.skin.box);

                GUILayout.BeginHorizontal();

                GUILayout.Label(
                    T(category.Label),
                    heading);

                settings.Enabled =
                    GUILayout.Toggle(
                        settings.Enabled,
                        T("On"),
                        GUILayout.Width(60));

                GUILayout.EndHorizontal();

                settings.Volume = Slider(
                    "Volume",
                    settings.Volume,
                    0f,
                    5f);

                settings.Open = Slider(
                    "OpenVolume",
                    settings.Open,
                    0f,
                    5f);

                settings.Close = Slider(
                    "CloseVolume",
                    settings.Close,
                    0f,
                    5f);

                GUILayout.BeginHorizontal();

                bool guiEnabled = GUI.enabled;

                // Previews are greyed out unless sound is globally enabled, not muted and this
                // category is on; the previous enabled state is saved so it can be put back.
                GUI.enabled =
                    guiEnabled
                    && S.Enabled
                    && !S.Muted
                    && settings.Enabled;

                if (GUILayout.Button(
                    T("ListenOpen"),
                    smallButton))
                {
                    addon.Preview(category, true);
                }

                if (GUILayout.Button(
                    T("ListenClose"),
                    smallButton))
                {
                    addon.Preview(category, false);
                }

                // Restored before Stop so a running preview can always be stopped, and so later
                // categories start from the outer state.
                GUI.enabled = guiEnabled;

                if (GUILayout.Button(
                    T("Stop"),
                    smallButton,
                    GUILayout.Width(67)))
                {
                    addon.StopPreview();
                }

                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
            }
        }

        private void Audio()
        {
            S.Interior = Slider(
                "Interior",
                S.Interior,
                0f,
                5f);

            S.Exterior = Slider(
                "Exterior",
                S.Exterior,
                0f,
                5f);

            S.Vacuum = GUILayout.Toggle(
                S.Vacuum,
                T("Vacuum"));

            S.Pressure = Slider(
                "Pressure",
                S.Pressure,
                0f,
                1f);

            S.Vibration = Slider(
                "Vibration",
                S.Vibration,
                0f,
                1f);

            S.PitchRandom = Slider(
                "PitchRandom",
                S.PitchRandom,
                0f,
                0.25f);

            S.GainRandom = Slider(
                "GainRandom",
                S.GainRandom,
                0f,
                0.5f);

            // Stored in seconds from 0.02 to 0.6; scale 1000 displays it as 20 to 600 ms.
            S.Fade = Slider(
                "Fade",
                S.Fade,
                0.02f,
                0.6f,
                "ms",
                1000f);

            S.Spatial = Slider(
                "Spatial",
                S.Spatial,
                0f,
                1f);
        }

        private void Advanced()
        {
            S.Debug = GUILayout.Toggle(
                S.Debug,
                T("Debug"));

            S.Nearby = GUILayout.Toggle(
                S.Nearby,
                T("Nearby"));

            // Rounded to whole hertz between 4 and 30.
            S.IdleHz = Mathf.Round(
                Slider(
                    "IdleHz",
                    S.IdleHz,
                    4f,
                    30f,
                    "Hz",
                    1f));

            GUILayout.Space(6);

            GUILayout.Label(
                T("Profiles"),
                heading);

            if (categories.Count > 0)
            {
                // Read before Cycle only to build its label; it is read again after because Cycle
                // may have moved the index.
                var category =
                    categories[managedCategory];

                managedCategory = Cycle(
                    managedCategory,
                    categories.Count,
                    T(category.Label));

                category =
                    categories[managedCategory];

                var settings =
                    S.For(category.Id);

                // A profile name that is not in the list gives IndexOf -1, which maps to 0 and so
                // displays as the category's default.
                int profileIndex = Math.Max(
                    0,
                    profiles.IndexOf(settings.Profile));

                string label =
                    profileIndex == 0
                        ? T("Default")
                          + " ("
                          + category.Default.Id
                          + ")"
                        : profiles[profileIndex];

                // Cycle wraps, so stepping back from the default entry lands on the last named
                // profile.
                int nextIndex = Cycle(
                    profileIndex,
                    profiles.Count,
                    label);

                if (nextIndex != profileIndex)
                {
                    // Picking index 0 stores the empty name, which selects the default profile;
                    // the preview is stopped so the old profile's sound does not keep playing.
                    settings.Profile =
                        profiles[nextIndex];

                    addon.SettingsChanged();
                    addon.StopPreview();
                }
            }

            GUILayout.Space(6);

            // Two-click reset: the first click only arms it and changes the caption to the
            // confirmation text.
            if (GUILayout.Button(
                T(resetPending
                    ? "ConfirmReset"
                    : "Reset"),
                smallButton))
            {
                if (resetPending)
                {
                    resetPending = false;
                    addon.RestoreDefaults();
                }
                else
                {
                    resetPending = true;
                }
            }
        }

        /// <summary>
        /// Draws a back/forward row around a label and returns the new index, wrapping in both
        /// directions; count must be positive or the modulo divides by zero.
        /// </summary>
        private int Cycle(
            int current,
            int count,
            string label)
        {
            GUILayout.BeginHorizontal();

            if (GUILayout.Button(
                "‹",
                smallButton,
                GUILayout.Width(28)))
            {
                // Adding count before subtracting keeps the result non-negative: with count 5,
                // stepping back from 0 gives (0 + 5 - 1) % 5 = 4.
                current =
                    (current + count - 1) % count;
            }

            GUILayout.Label(label);

            if (GUILayout.Button(
                "›",
                smallButton,
                GUILayout.Width(28)))
            {
                current =
                    (current + 1) % count;
            }

            GUILayout.EndHorizontal();

            return current;
        }

        /// <summary>
        /// Shows a localized label, the value times scale rounded to an integer with a unit suffix,
        /// and a slider over the raw value between min and max.
        /// </summary>
        private float Slider(
            string key,
            float value,
            float min,
            float max,
            string unit = "%",
            float scale = 100f)
        {
            GUILayout.BeginHorizontal();

            GUILayout.Label(T(key));

            // Unit codes "m", "ms" and "Hz" become localized words; any other unit, such as the
            // default "%", is used as given.
            string suffix =
                unit == "m"
                    ? T("Meters")
                    : unit == "ms"
                        ? T("Millis")
                        : unit == "Hz"
                            ? T("Hertz")
                            : unit;

            // The percent sign and an empty unit attach directly, while words get a space: 0.75
            // gives "75%", and a Fade of 0.15 gives "150" followed by a space and the localized
            // milliseconds word.
            GUILayout.Label(
                Mathf.RoundToInt(
                        value * scale)
                    .ToString(
                        System.Globalization
                            .CultureInfo
                            .InvariantCulture)
                + (suffix.Length == 0
                   || suffix == "%"
                    ? suffix
                    : " " + suffix),
                GUILayout.Width(65));

            value = GUILayout.HorizontalSlider(
                value,
                min,
                max,
                GUILayout.Width(117));

            GUILayout.EndHorizontal();

            return value;
        }

        /// <summary>
        /// Public so the addon can release the lock when the window closes; repeated calls do
        /// nothing once the lock is gone.
        /// </summary>
        public void Unlock()
        {
            if (!inputLocked)
                return;

            InputLockManager.RemoveControlLock(
                LockId);

            inputLocked = false;
        }

        /// <summary>
        /// Textures created in code are not freed by garbage collection, so the background is
        /// destroyed explicitly along with releasing the lock.
        /// </summary>
        public void Dispose()
        {
            Unlock();

            if (background != null)
                UnityEngine.Object.Destroy(background);
        }
    }
}
