using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// The host's part and no more: what BepInEx does (config folder, plug-in list, the plug-in on a
// GameObject), what Unity does (frames that send the behaviours' messages) and what the game does
// (its load event after the first frames, hosting or joining on 127.0.0.1).
public static class GameHost
{
    public const int LoadFrame = 3;
    public static RaldaLio.VanillaTweaksPlugin Plugin { get; private set; }
    public static int Frame { get; private set; }
    public static readonly List<string> Log = new List<string>();

    public static void Start(string configFolder)
    {
        Directory.CreateDirectory(configFolder);
        new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
        new GameObject("RoR2Application").AddComponent<RoR2Application>();
        Paths.ConfigPath = configFolder;
        // The R2API plug-ins that it depends on are loaded before it.
        foreach (var dependency in typeof(RaldaLio.VanillaTweaksPlugin).GetCustomAttributes<BepInDependency>())
            if (dependency.DependencyGUID.StartsWith("com.bepis.r2api", StringComparison.Ordinal))
                Chainloader.PluginInfos[dependency.DependencyGUID] = new PluginInfo();
        // BepInEx loads every plug-in assembly in its folder; LookingGlass is one of them.
        Assembly.Load("LookingGlass");
        // Inactive until its log is followed: Unity sends Awake when the object becomes active.
        var owner = new GameObject("BepInEx_Manager");
        owner.SetActive(false);
        Plugin = owner.AddComponent<RaldaLio.VanillaTweaksPlugin>();
        Chainloader.PluginInfos[RaldaLio.VanillaTweaksPlugin.PluginGUID] = Plugin.Info;
        foreach (var source in BepInEx.Logging.Logger.Sources) source.LogEvent += (_, line) => Log.Add(line.ToString());
        owner.SetActive(true);
    }

    public static void Host(int port) => Network(port).StartHost();

    public static void Join(int port) => Network(port).StartClient();

    public static void NextFrame()
    {
        Time.frameCount = ++Frame;
        Time.time += Time.deltaTime;
        MonoBehaviour.RunFrame();
        if (Frame == LoadFrame) RaiseOnLoad();
        NetworkServer.Update();
        NetworkClient.UpdateClients();
    }

    static NetworkManager Network(int port)
    {
        var manager = NetworkManager.singleton ?? new GameObject("NetworkManager").AddComponent<NetworkManager>();
        manager.networkAddress = "127.0.0.1";
        manager.networkPort = port;
        return manager;
    }

    // The game's load (GameContent), then onLoad handler by handler, so that one failing for want
    // of game content is logged and the rest still run.
    static void RaiseOnLoad()
    {
        GameContent.Load();
        foreach (var handler in RoR2Application.onLoad?.GetInvocationList() ?? Array.Empty<Delegate>())
            try { handler.DynamicInvoke(); }
            catch (Exception e) { Console.WriteLine("[Game] onLoad handler " + handler.Method.DeclaringType + "." + handler.Method.Name + " failed: " + (e.InnerException ?? e).Message); }
    }
}
