/*
 * Reads the first local user's body position, feet, facing rotation and forward vector. It shows
 * them in an on-screen box and logs them when a shortcut is pressed. Init binds six options and
 * creates one persistent CoordinateOverlay. Its Update handles the shortcut and rebuilds a cached
 * text, and OnGUI only draws that text. FormatVector and Capture are internal; NewtAltarLocations
 * reuses FormatVector for its positions and log keys.
 */
using System.Globalization;
using BepInEx.Configuration;
using Config;
using RoR2;
using UnityEngine;

namespace Tweaks.DebugStuff
{
    /// <summary>
    /// Shows and optionally logs the local player's world position,
    /// character-facing rotation, and facing direction. Temporary instrumentation
    /// for direct in-game measurements.
    ///
    /// A small persistent overlay updates twenty times per second. Pressing the
    /// configured shortcut writes the same coordinates to the log.
    /// All bindings are inert while both display options are disabled.
    /// </summary>
    internal static class PlayerCoordinates
    {
        /// <summary>
        /// Both toggles are bound with synced: true, which is passed through to ConfigManager.
        /// </summary>
        private static ConfigEntry<bool> showOverlay;
        private static ConfigEntry<bool> logOnKey;
        private static ConfigEntry<KeyboardShortcut> logKey;
        /// <summary>
        /// Limited to 0–6 by AcceptableValueRange and used as the digit count of the "F" format.
        /// </summary>
        private static ConfigEntry<int> precision;
        private static ConfigEntry<float> overlayX;
        private static ConfigEntry<float> overlayY;

        /// <summary>
        /// Lets Init skip creating a second host.
        /// </summary>
        private static CoordinateOverlay overlay;

        internal static void Init()
        {
            showOverlay = ConfigManager.BindBool(
                "Debug - Player Coordinates",
                "Show Player Coordinates",
                true,
                "Show your position, rotation and facing direction on screen.",
                synced: true);

            logOnKey = ConfigManager.BindBool(
                "Debug - Player Coordinates",
                "Log Coordinates On Key Press",
                true,
                "Print your current position, rotation and facing direction to the log when the shortcut is pressed.",
                synced: true);

            logKey = ConfigManager.Bind(
                "Debug - Player Coordinates",
                "Log Coordinates Shortcut",
                new KeyboardShortcut(KeyCode.F8),
                "Shortcut used to print your current coordinates to the log.");

            precision = ConfigManager.Bind(
                "Debug - Player Coordinates",
                "Decimal Places",
                2,
                new ConfigDescription(
                    "Number of decimal places shown and logged.",
                    new AcceptableValueRange<int>(0, 6)));

            overlayX = ConfigManager.Bind(
                "Debug - Player Coordinates",
                "Overlay X",
                16f,
                new ConfigDescription(
                    "Distance from the left edge of the screen in pixels.",
                    new AcceptableValueRange<float>(0f, 10000f)));

            overlayY = ConfigManager.Bind(
                "Debug - Player Coordinates",
                "Overlay Y",
                16f,
                new ConfigDescription(
                    "Distance from the top edge of the screen in pixels.",
                    new AcceptableValueRange<float>(0f, 10000f)));

            // Unity's overloaded bool treats a destroyed overlay as missing, so a fresh host would
            // then be created. Repeated calls still rebind all entries first.
            if (overlay) return;

            GameObject host = new GameObject("melreVex Player Coordinate Display");
            // Object here resolves to UnityEngine.Object because System is not imported in this
            // file.
            Object.DontDestroyOnLoad(host);
            overlay = host.AddComponent<CoordinateOverlay>();
        }

        /// <summary>
        /// Null when there is no local user (through ?.) or no cached body; callers test it with
        /// Unity's bool conversion.
        /// </summary>
        private static CharacterBody LocalBody() =>
            LocalUserManager.GetFirstLocalUser()?.cachedBody;

        /// <summary>
        /// Uses fixed-point formatting with the invariant culture, so the separator is always '.'.
        /// With 2 decimals, (1.5, -2, 3.14159) becomes "1.50, -2.00, 3.14".
        /// </summary>
        internal static string FormatVector(Vector3 value, int decimals)
        {
            string format = "F" + decimals;
            return value.x.ToString(format, CultureInfo.InvariantCulture) + ", " +
                   value.y.ToString(format, CultureInfo.InvariantCulture) + ", " +
                   value.z.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Position comes from the body's transform and feet from footPosition. Rotation and
        /// forward come from characterDirection's target transform when one exists, so they follow
        /// the facing direction rather than the root.
        /// </summary>
        internal static void Capture(
            CharacterBody body,
            out Vector3 position,
            out Vector3 feet,
            out Vector3 rotation,
            out Vector3 forward)
        {
            position = body.transform.position;
            feet = body.footPosition;

            Transform facingTransform = body.characterDirection
                ? body.characterDirection.targetTransform
                : null;
            // Also covers a characterDirection whose targetTransform is unset.
            if (!facingTransform) facingTransform = body.transform;

            rotation = facingTransform.eulerAngles;
            forward = facingTransform.forward;
        }

        /// <summary>
        /// Writes a full line, then a compact placement line of the feet and only the horizontal
        /// forward x and z. With feet (10, 2, -5), forward (0.6, 0, 0.8) and 2 decimals, it gives
        /// "10.00, 2.00, -5.00 - 0.60, 0.80".
        /// </summary>
        private static void Print(CharacterBody body)
        {
            Capture(body, out Vector3 position, out Vector3 feet, out Vector3 rotation, out Vector3 forward);
            int decimals = ConfigManager.Get(precision);
            string sceneName = body.gameObject.scene.name;

            RaldaLio.Log.Info(
                "[Player Coordinates] scene=" + sceneName +
                " | Position: " + FormatVector(position, decimals) +
                " | Feet: " + FormatVector(feet, decimals) +
                " | Rotation (degrees): " + FormatVector(rotation, decimals) +
                " | Forward: " + FormatVector(forward, decimals));

            RaldaLio.Log.Info(
                "[Player Placement] scene=" + sceneName +
                " | " + FormatVector(feet, decimals) +
                " - " + forward.x.ToString("F" + decimals, CultureInfo.InvariantCulture) +
                ", " + forward.z.ToString("F" + decimals, CultureInfo.InvariantCulture));
        }

        private sealed class CoordinateOverlay : MonoBehaviour
        {
            private GUIStyle style;
            private string text;
            private float nextRefresh;

            private void Update()
            {
                bool showDisplay = ConfigManager.Get(showOverlay);
                bool allowLogging = ConfigManager.Get(logOnKey);
                // With both options off, the text is dropped so OnGUI draws nothing, and the key
                // is ignored.
                if (!showDisplay && !allowLogging)
                {
                    text = null;
                    return;
                }

                CharacterBody body = LocalBody();
                if (!body)
                {
                    text = null;
                    return;
                }

                // The shortcut is handled before the display check, so logging works with the
                // overlay hidden.
                if (allowLogging && ConfigManager.Get(logKey).IsDown())
                    Print(body);

                if (!showDisplay)
                {
                    text = null;
                    return;
                }

                // A null text forces an immediate refresh the first time the overlay shows again.
                if (text != null && Time.unscaledTime < nextRefresh) return;
                nextRefresh = Time.unscaledTime + 0.05f;

                Capture(body, out Vector3 position, out Vector3 feet,
                        out Vector3 rotation, out Vector3 forward);
                int decimals = ConfigManager.Get(precision);

                // The final line shows the configured shortcut through its string form.
                text = "Player coordinates | " + body.gameObject.scene.name +
                    "\nPosition: " + FormatVector(position, decimals) +
                    "\nFeet: " + FormatVector(feet, decimals) +
                    "\nRotation (degrees): " + FormatVector(rotation, decimals) +
                    "\nForward: " + FormatVector(forward, decimals) +
                    "\nLog: " + ConfigManager.Get(logKey);
            }

            /// <summary>
            /// Rechecks showOverlay because the cached text can outlive the setting until the next
            /// Update.
            /// </summary>
            private void OnGUI()
            {
                if (!ConfigManager.Get(showOverlay) || string.IsNullOrEmpty(text)) return;

                // Built lazily here because GUI.skin is only usable inside OnGUI.
                if (style == null)
                {
                    style = new GUIStyle(GUI.skin.box)
                    {
                        fontSize = 16,
                        alignment = TextAnchor.UpperLeft,
                        padding = new RectOffset(10, 10, 8, 8),
                        wordWrap = false,
                        richText = false
                    };
                    style.normal.textColor = Color.white;
                }

                // Sized each frame from the text, with wrapping off, so the box fits every line.
                // The configured offsets allow up to 10000 pixels, which can place it off screen.
                Vector2 size = style.CalcSize(new GUIContent(text));
                GUI.Box(
                    new Rect(
                        ConfigManager.Get(overlayX),
                        ConfigManager.Get(overlayY),
                        size.x,
                        size.y),
                    text,
                    style);
            }
        }
    }
}
