using System;
using System.Threading;

// Starts the plug-in as the game would: example CONFIG_FOLDER [--frames N] [--host PORT | --join PORT].
// Without --frames it stops once the settings files are written (the frame after the game's load).
var folder = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "config";
int Option(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : -1; }
var frames = Option("--frames");
GameHost.Start(folder);
if (Option("--host") > 0) GameHost.Host(Option("--host"));
if (Option("--join") > 0) GameHost.Join(Option("--join"));
if (frames < 0) frames = GameHost.LoadFrame + 1;
while (GameHost.Frame < frames)
{
    GameHost.NextFrame();
    Thread.Sleep(16);
}
