/*
 * Lets the host or a solo player move tracked interactables during a run, and stores an exact
 * world position and rotation for each scene and slot in a separate placements config file, so
 * later spawns reuse that pose. Spawning code calls Register with the final transform, which
 * applies any saved pose and keeps a Placement in the shared static list. Link can then attach a
 * companion object that follows the same relative offset. The EditorWindow component is created
 * once in Init and kept across scene loads; it opens on the shortcut, lists placements in the
 * current scene nearest first, and previews, saves or clears poses. Poses applied with sync are
 * broadcast to clients by a custom message, and clients queue them by network id until the object
 * exists locally or 30 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using static Config.ConfigManager;

namespace Tweaks.DebugStuff;

/// <summary>
/// Host-only editor for saved interactable placements.
/// </summary>
internal static class InteractablePlacementEditor
{
    /// <summary>
    /// Used both by SendPose on the server and by the handler that EditorWindow.Update registers on
    /// clients, so both sides must agree on this value.
    /// </summary>
    private const short PlacementMessageId = 187;
    private const string PoseDescription =
        "Exact world position X, Y, Z and rotation X, Y, Z in degrees. Blank uses the normal placement.";

    /// <summary>
    /// Must run before Register, because Register and UpdateSavedPose return early while
    /// savedPlacements is still null. The placements path sits beside the main config, so for
    /// example "Mod.cfg" gives "Mod.Placements.cfg" in the same folder.
    /// </summary>
    internal static void Init()
    {
        editorEnabled = BindBool("Debug - Interactable Placement", "Enable Placement Editor", true,
            "Open the placement editor in a solo game or as host. Saved placements also apply with the editor off.");
        shortcut = Bind("Debug - Interactable Placement", "Placement Editor Shortcut", new KeyboardShortcut(KeyCode.F6),
            "Open or close the placement editor during a run.");
        var config = File.ConfigFilePath;
        string placements = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(config),
            System.IO.Path.GetFileNameWithoutExtension(config) + ".Placements.cfg");
        // Setting an entry's value does not write the file by itself; only the explicit Save in
        // WriteSavedPose persists a change.
        savedPlacements = new ConfigFile(placements, false)
        {
            SaveOnConfigSet = false
        };

        // Drops placements whose object was destroyed or lived in the unloading scene, so the list
        // never carries entries from earlier stages.
        SceneManager.sceneUnloaded += scene => Placements.RemoveAll(item => !item.Target || item.Target.scene == scene);
        Run.onRunDestroyGlobal += _ => Placements.Clear();
        // The host object survives scene loads, so the single editor window lasts for the whole
        // session.
        var host = new GameObject("melreVex Interactable Placement Editor");
        UnityEngine.Object.DontDestroyOnLoad(host);
        window = host.AddComponent<EditorWindow>();
    }

    /// <summary>
    /// Invariant culture makes saved text such as "1.5" read and write the same way on every system
    /// locale.
    /// </summary>
    private static readonly CultureInfo Format = CultureInfo.InvariantCulture;

    /// <summary>Call after setting the final spawn position of a supported host-owned prop.</summary>
    internal static void Register(GameObject target, string label, string slot, bool alreadySpawned = false)
    {
        // Registration happens only on the server, for a live object in a valid scene.
        if (!target || savedPlacements == null || !NetworkServer.active || !target.scene.IsValid()) return;
        // The pose at registration time becomes the fallback that ClearSavedPose restores.
        var fallback = new Pose(target.transform.position, target.transform.rotation);
        // Section is the scene name and key is the slot, with a blank default, so every object
        // registered with the same scene and slot shares one saved pose.
        var entry = savedPlacements.Bind(target.scene.name, slot, "", PoseDescription);
        var placement = new Placement(target, label, fallback, entry);
        // A blank value splits into one field and fails TryReadPose, so the object keeps its
        // normal placement. alreadySpawned becomes the sync flag, so the pose is broadcast only
        // when clients may already hold the object.
        if (TryReadPose(entry.Value.Split(','), out var saved)) placement.Apply(saved, alreadySpawned);
        Placements.Add(placement);
    }

    /// <summary>
    /// Rewrites the entry only while its stored pose still equals previous. Both values are
    /// compared after parsing, so "1,2,3,0,90,0" matches "1, 2, 3, 0, 90, 0". If the stored pose
    /// differs, updated is dropped and the stored value is kept.
    /// </summary>
    internal static void UpdateSavedPose(string scene, string slot, string previous, string updated)
    {
        if (savedPlacements == null) return;
        var entry = savedPlacements.Bind(scene, slot, "", PoseDescription);
        if (TryReadPose(entry.Value.Split(','), out var current) &&
            TryReadPose(previous.Split(','), out var old) && current.position == old.position &&
            current.rotation == old.rotation)
        {
            try { WriteSavedPose(entry, updated); }
            catch (Exception e) { RaldaLio.Log.Warning("Could not update the saved placement for " + slot + ": " + e.Message); }
        }
    }

    /// <summary>
    /// If saving the file throws, the in-memory value is put back and the exception is rethrown.
    /// The entry then never claims a pose the file lacks, and callers can report the failure.
    /// </summary>
    private static void WriteSavedPose(ConfigEntry<string> entry, string value)
    {
        string previous = entry.Value;
        entry.Value = value;
        try { entry.ConfigFile.Save(); } catch { entry.Value = previous; throw; }
    }

    /// <summary>
    /// Has no effect unless target was already registered. The companion offset is captured from
    /// both objects' poses at the moment of the call.
    /// </summary>
    internal static void Link(GameObject target, GameObject companion)
    {
        if (!companion) return;
        var placement = Placements.Find(item => item.Target == target);
        if (placement != null) placement.Link(companion);
    }

    /// <summary>
    /// Tracks one registered object with its display label, spawn fallback, saved-pose config entry
    /// and an optional companion.
    /// </summary>
    private sealed class Placement
    {
        internal readonly GameObject Target;
        internal readonly string Label;
        internal readonly Pose Fallback;
        internal readonly ConfigEntry<string> Entry;
        private GameObject companion;
        private Vector3 companionOffset;
        private Quaternion companionRotation;

        internal Placement(GameObject target, string label, Pose fallback, ConfigEntry<string> entry)
        { Target = target; Label = label; Fallback = fallback; Entry = entry; }

        internal void Link(GameObject linked)
        {
            companion = linked;
            // The offset is stored in the target's local space, so when the target turns the
            // companion orbits with it instead of staying at a fixed world offset.
            companionOffset = Target.transform.InverseTransformPoint(linked.transform.position);
            companionRotation = Quaternion.Inverse(Target.transform.rotation) * linked.transform.rotation;
        }

        internal void Apply(Pose pose, bool sync)
        {
            Move(Target, pose);
            if (companion)
            {
                // TransformPoint runs after Target has been moved, so the companion's position
                // comes from the new pose. Moving the target after this line would place the
                // companion relative to the old pose.
                var companionPose = new Pose(Target.transform.TransformPoint(companionOffset),
                    pose.rotation * companionRotation);
                Move(companion, companionPose);
                if (sync) SendPose(companion, companionPose);
            }
            if (sync) SendPose(Target, pose);
            // Pushes the new transforms to the physics scene at once, so colliders match the moved
            // objects before the next simulation step.
            Physics.SyncTransforms();
        }

        internal void Save(string value) => WriteSavedPose(Entry, value);
    }

    private static readonly List<Placement> Placements = new();
    private static ConfigEntry<bool> editorEnabled;
    private static ConfigEntry<KeyboardShortcut> shortcut;
    private static ConfigFile savedPlacements;
    private static EditorWindow window;

    /// <summary>
    /// A Rigidbody is given the same pose as its transform, so the physics body does not pull the
    /// object back to its old spot.
    /// </summary>
    private static void Move(GameObject target, Pose pose)
    {
        target.transform.SetPositionAndRotation(pose.position, pose.rotation);
        var body = target.GetComponent<Rigidbody>();
        if (!body) return;
        body.position = pose.position;
        body.rotation = pose.rotation;
    }

    private static void SendPose(GameObject target, Pose pose)
    {
        var id = target.GetComponent<NetworkIdentity>();
        // Objects whose network id is zero are skipped, so only networked objects reach clients.
        if (id && id.netId.Value != 0)
            NetworkServer.SendToAll(PlacementMessageId,
                new PlacementMessage { Id = id.netId, Pose = pose });
    }

    private static void ReceivePose(NetworkMessage message)
    {
        // On a host the server side has already moved the objects, so only pure clients queue the
        // message. It is dropped when no window exists.
        if (!NetworkServer.active && window) window.QueuePose(message.ReadMessage<PlacementMessage>());
    }

    private sealed class PlacementMessage : MessageBase
    {
        internal NetworkInstanceId Id;
        internal Pose Pose;

        /// <summary>
        /// Writes id, position and rotation in the same order that Deserialize reads them back.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        { writer.Write(Id); writer.Write(Pose.position); writer.Write(Pose.rotation); }

        public override void Deserialize(NetworkReader reader)
        { Id = reader.ReadNetworkId(); Pose = new Pose(reader.ReadVector3(), reader.ReadQuaternion()); }
    }

    /// <summary>
    /// The "R" round-trip format lets saved text parse back to the same float. Rotation is written
    /// as Euler angles, which Unity reports in the 0 to 360 range.
    /// </summary>
    private static string[] PoseFields(Pose pose)
    {
        var p = pose.position; var r = pose.rotation.eulerAngles;
        return new[] { p.x.ToString("R", Format), p.y.ToString("R", Format), p.z.ToString("R", Format),
            r.x.ToString("R", Format), r.y.ToString("R", Format), r.z.ToString("R", Format) };
    }

    /// <summary>
    /// Accepts only finite numbers, rejecting NaN and infinities even when the text itself parses.
    /// </summary>
    private static bool TryNumber(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, Format, out value) && !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Fires only on the frame the main key goes down while every listed modifier is held. Other
    /// held keys are not checked.
    /// </summary>
    private static bool ShortcutPressed(KeyboardShortcut binding)
    {
        if (binding.MainKey == KeyCode.None || !Input.GetKeyDown(binding.MainKey)) return false;
        foreach (var modifier in binding.Modifiers) if (!Input.GetKey(modifier)) return false;
        return true;
    }

    /// <summary>
    /// Requires exactly six finite fields. Angles are reduced with %, so 450 becomes 90 and -30
    /// stays -30, which Quaternion.Euler accepts.
    /// </summary>
    private static bool TryReadPose(string[] fields, out Pose pose)
    {
        pose = default;
        if (fields.Length != 6 || !TryNumber(fields[0], out float x) || !TryNumber(fields[1], out float y) ||
            !TryNumber(fields[2], out float z) || !TryNumber(fields[3], out float rx) ||
            !TryNumber(fields[4], out float ry) || !TryNumber(fields[5], out float rz)) return false;
        pose = new Pose(new Vector3(x, y, z), Quaternion.Euler(rx % 360, ry % 360, rz % 360));
        return true;
    }

    private sealed class EditorWindow : MonoBehaviour
    {
        private NetworkClient client;
        /// <summary>
        /// The event system whose cursorOpenerCount was raised on open; Close lowers that same one.
        /// </summary>
        private MPEventSystem cursorOwner;
        private bool open;
        private bool previewing;
        private Stage stage;
        private Scene scene;
        private CharacterBody player;
        private Placement selected;
        /// <summary>
        /// The pose the selected object had before any preview; revert and Clear restore to this or
        /// to the fallback.
        /// </summary>
        private Pose beforePreview;
        private string[] fields;
        private Vector2 listScroll;
        private Vector2 windowScroll;
        private string shortcutHint;
        private float shortcutHintUntil;

        /// <summary>
        /// A newer message for the same id replaces the older one, and each entry expires 30
        /// seconds after it arrives.
        /// </summary>
        internal void QueuePose(PlacementMessage update) =>
            pendingPoses[update.Id] = (update.Pose, Time.unscaledTime + 30f);

        private void ApplyPendingPoses()
        {
            if (pendingPoses.Count == 0) return;
            bool applied = false;
            foreach (var item in pendingPoses)
            {
                var target = ClientScene.FindLocalObject(item.Key);
                if (target)
                {
                    Move(target, item.Value.Item1);
                    applied = true;
                }
                // Entries are kept to retry on later frames while the object is not yet spawned
                // locally, and dropped once applied or expired.
                if (target || Time.unscaledTime >= item.Value.Item2) processedPoses.Add(item.Key);
            }
            // Removal happens after the loop, because changing a dictionary while enumerating it
            // throws.
            foreach (var id in processedPoses) pendingPoses.Remove(id); processedPoses.Clear();
            if (applied) Physics.SyncTransforms();
        }

        private void Update()
        {
            // Only a pure client gets a client here; a host or an offline game yields null.
            var activeClient = NetworkClient.active && !NetworkServer.active && NetworkManager.singleton
                ? NetworkManager.singleton.client : null;
            // When the connection changes, queued poses are discarded because their ids belong to
            // the old session, and the handler is registered on the new client.
            if (!ReferenceEquals(client, activeClient))
            {
                client = activeClient;
                pendingPoses.Clear();
                client?.RegisterHandler(PlacementMessageId, ReceivePose);
            }
            if (client != null) ApplyPendingPoses();
            var localUser = LocalUserManager.GetFirstLocalUser();
            var player = localUser?.cachedBody;
            var currentStage = Stage.instance;
            bool available = Get(editorEnabled) && NetworkServer.active && Run.instance &&
                currentStage && player;

            // An open editor closes as soon as it becomes unavailable or the stage, body or scene
            // differs from when it opened, which reverts any unsaved preview.
            if (open && (!available || stage != currentStage || this.player != player || !scene.isLoaded))
            {
                Close();
                return;
            }
            if (!Run.instance || (!DebugOptionsEnabled && !editorEnabled.Value) ||
                !ShortcutPressed(Get(shortcut))) return;
            if (open) Close();
            else if (!available)
            {
                // The hint names the first unmet condition in order: editor disabled, not the
                // server, or stage and character not ready. It is shown for 5 seconds.
                shortcutHint = !Get(editorEnabled)
                    ? (DebugOptionsEnabled ? "Enable Placement Editor in Debug - Interactable Placement." : "Turn on Use Debug Options in the main mod config.")
                    : !NetworkServer.active ? "Open the placement editor in a solo run or as the host." : "Wait until the stage and your character are loaded.";
                shortcutHintUntil = Time.unscaledTime + 5f;
                RaldaLio.Log.Info("Placement editor: " + shortcutHint);
            }
            else
            {
                stage = currentStage; this.player = player;
                // Uses the scene holding SceneInfo when present, otherwise the active scene;
                // RefreshList lists only placements in this scene.
                scene = SceneInfo.instance ? SceneInfo.instance.gameObject.scene : SceneManager.GetActiveScene();
                // Raising cursorOpenerCount shows the cursor; Close lowers it exactly once because
                // it returns early when not open.
                cursorOwner = localUser.eventSystem; if (cursorOwner) cursorOwner.cursorOpenerCount++;
                filter = ""; listScroll = windowScroll = Vector2.zero; RefreshList();
                // After RefreshList, visible[0] is the placement nearest the player.
                Select(visible.Count == 0 ? null : visible[0]); open = true;
            }
        }

        private void OnDisable() => Close();

        private void Close()
        {
            if (!open) return;
            RevertPreview();
            open = false; selected = null;
            if (cursorOwner) cursorOwner.cursorOpenerCount--;
            cursorOwner = null;
            player = null; stage = null;
        }

        private void RevertPreview()
        {
            // Revert only runs on the server with a loaded target, and uses sync so clients also
            // return to the old pose.
            if (previewing && NetworkServer.active && selected != null && selected.Target &&
                selected.Target.scene.isLoaded) selected.Apply(beforePreview, true);
            previewing = false;
        }

        /// <summary>
        /// Reverting first means switching selection never leaves an unsaved preview in place.
        /// </summary>
        private void Select(Placement placement)
        {
            RevertPreview();
            selected = placement; status = "";
            if (placement == null) return;
            var transform = placement.Target.transform;
            beforePreview = new Pose(transform.position, transform.rotation);
            fields = PoseFields(beforePreview);
        }

        /// <summary>
        /// Sorting by squared distance gives the same order as true distance without square roots.
        /// </summary>
        private void RefreshList()
        {
            visible.Clear();
            Placements.RemoveAll(item => !item.Target);
            var origin = player.transform.position;
            foreach (var placement in Placements)
                if (placement.Target.scene == scene && placement.Target.activeInHierarchy &&
                    placement.Label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    visible.Add(placement);
            visible.Sort((a, b) => {
                return (a.Target.transform.position - origin).sqrMagnitude.CompareTo((b.Target.transform.position - origin).sqrMagnitude);
            });
        }

        private void OnGUI()
        {
            if (!open)
            {
                if (shortcutHintUntil > Time.unscaledTime)
                {
                    GUILayout.BeginArea(new Rect(16, 22, Mathf.Min(440, Screen.width - 32), 70), GUI.skin.box);
                    GUILayout.Label(shortcutHint);
                    GUILayout.EndArea();
                }
                return;
            }
            // Refreshing only on the Layout event keeps the same controls between Layout and
            // Repaint, as IMGUI requires.
            if (Event.current.type == EventType.Layout) RefreshList();

            float width = Mathf.Min(440, Screen.width - 32), height = Mathf.Min(710, Screen.height - 42);
            GUILayout.BeginArea(new Rect(16, 22, width, height), GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Interactable Placement Editor");
            // The open layout groups are closed before returning, so GUILayout begin and end calls
            // stay balanced.
            if (GUILayout.Button("Close", GUILayout.Width(58))) { GUILayout.EndHorizontal(); GUILayout.EndArea(); Close(); return; }
            GUILayout.EndHorizontal();

            windowScroll = GUILayout.BeginScrollView(windowScroll);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter", GUILayout.Width(40)); filter = GUILayout.TextField(filter);
            GUILayout.EndHorizontal();
            if (visible.Count == 0) GUILayout.Label("No tracked interactables match on this map.");
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(Mathf.Min(160, height * 0.23f)));
            foreach (var placement in visible)
            {
                if (!placement.Target) continue;
                string distance = Vector3.Distance(placement.Target.transform.position, player.transform.position)
                    .ToString("0.0", Format);
                string prefix = placement == selected ? "● " : "";
                // Clicking the already selected entry does nothing, which keeps any edits in its
                // fields. Clearing focus lets text fields show the newly selected values.
                if (GUILayout.Button(prefix + placement.Label + "  (" + distance + " m)") && placement != selected)
                { GUI.FocusControl(null); Select(placement); }
            }
            GUILayout.EndScrollView();

            if (selected != null && selected.Target)
            {
                GUILayout.Space(6); GUILayout.Label(selected.Label + (previewing ? "  •  Preview" : ""));
                GUILayout.BeginHorizontal();
                GUILayout.Label("Move step (m)", GUILayout.Width(85));
                positionStep = GUILayout.TextField(positionStep, GUILayout.Width(54));
                GUILayout.Label("Turn step (°)", GUILayout.Width(85));
                rotationStep = GUILayout.TextField(rotationStep, GUILayout.Width(54));
                GUILayout.EndHorizontal();
                for (int i = 0; i < fields.Length; i++) DrawAxis(i);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Preview")) Preview();
                if (GUILayout.Button("Place at my feet")) PlaceAtFeet();
                if (GUILayout.Button("Copy pose")) CopyPose();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Save exact pose")) SavePose();
                if (GUILayout.Button("Revert preview")) { RevertPreview(); fields = PoseFields(beforePreview); status = ""; }
                // Clear is disabled when nothing is saved, and GUI.enabled is restored afterwards
                // so later controls are unaffected.
                bool enabled = GUI.enabled; GUI.enabled = enabled && !string.IsNullOrEmpty(selected.Entry.Value);
                if (GUILayout.Button("Clear saved pose")) ClearSavedPose();
                GUI.enabled = enabled;
                GUILayout.EndHorizontal();
            }
            if (status.Length > 0) GUILayout.Label(status);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void DrawAxis(int index)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(AxisLabels[index], GUILayout.Width(68));
            fields[index] = GUILayout.TextField(fields[index]);
            if (GUILayout.Button("−", GUILayout.Width(34))) Nudge(index, -1);
            if (GUILayout.Button("+", GUILayout.Width(34))) Nudge(index, 1);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Indexes below 3 use the move step and the rest use the turn step. For example, value
        /// "10" with step "0.25" and direction -1 gives "9.75", which is previewed at once.
        /// </summary>
        private void Nudge(int index, float direction)
        {
            if (!TryNumber(fields[index], out float value) || !TryNumber(index < 3 ? positionStep : rotationStep, out float step) || step <= 0)
            { status = "Enter a number and a positive step."; return; }
            fields[index] = (value + step * direction).ToString("R", Format);
            GUI.FocusControl(null);
            Preview();
        }

        /// <summary>
        /// Only the position fields change; the rotation fields keep their values.
        /// </summary>
        private void PlaceAtFeet()
        {
            var feet = player.footPosition; fields[0] = feet.x.ToString("R", Format);
            fields[1] = feet.y.ToString("R", Format); fields[2] = feet.z.ToString("R", Format); Preview();
        }

        private bool ReadFields(out Pose pose)
        {
            if (TryReadPose(fields, out pose)) return true;
            status = "Enter six finite numbers. Use a decimal point."; return false;
        }

        private void Preview()
        { if (ReadFields(out var pose)) { selected.Apply(pose, true); previewing = true; status = ""; } }

        private void CopyPose()
        {
            if (!ReadFields(out var pose)) return;
            var f = PoseFields(pose); var forward = pose.rotation * Vector3.forward;
            GUIUtility.systemCopyBuffer = "Position: " + f[0] + ", " + f[1] + ", " + f[2] +
                "\nRotation: " + f[3] + ", " + f[4] + ", " + f[5] + "\nForward: " + PlayerCoordinates.FormatVector(forward, 6);
            status = "Copied world position, rotation and forward vector.";
        }

        private void SavePose()
        {
            if (!ReadFields(out var pose)) return;
            try
            {
                // Saving comes first, so if writing the file throws, Apply and the state changes
                // are skipped. The leading spaces after commas still parse, because
                // NumberStyles.Float allows leading whitespace.
                selected.Save(string.Join(", ", PoseFields(pose))); selected.Apply(pose, true);
                beforePreview = pose; previewing = false; status = "Saved for future visits.";
            }
            catch (Exception e) { RaldaLio.Log.Warning("Could not save placement for " + selected.Label + ": " + e); status = "Could not save this placement. See the log."; }
        }

        private void ClearSavedPose()
        {
            try
            {
                // A blank entry makes Register keep the normal placement on later visits, and the
                // fallback becomes the new revert point.
                selected.Save(""); beforePreview = selected.Fallback; selected.Apply(beforePreview, true);
                fields = PoseFields(beforePreview); previewing = false; status = "Restored the normal placement.";
            }
            catch (Exception e) { RaldaLio.Log.Warning("Could not reset placement for " + selected.Label + ": " + e); status = "Could not clear this placement. See the log."; }
        }

        /// <summary>
        /// The order matches PoseFields: three position values, then the three Euler angles.
        /// </summary>
        private static readonly string[] AxisLabels = {"X", "Y", "Z", "Pitch (X)", "Yaw (Y)", "Roll (Z)"};
        private readonly List<Placement> visible = new();
        /// <summary>
        /// Each value holds the pose and the unscaled time after which it is dropped.
        /// </summary>
        private readonly Dictionary<NetworkInstanceId, (Pose, float)> pendingPoses = new();
        private readonly List<NetworkInstanceId> processedPoses = new();
        /// <summary>
        /// The steps stay as text so the fields can hold partial input; Nudge parses them only when
        /// used.
        /// </summary>
        private string filter = "", status = "", positionStep = "0.25", rotationStep = "5";
    }
}
