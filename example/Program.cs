using System;
using System.Threading;

// Starts the plug-in as the game would: example CONFIG_FOLDER [--frames N] [--host PORT | --join PORT].
// Without --frames it stops once the settings files are written (the frame after the game's load);
// a game is hosted or joined once the game has loaded.
var folder = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "config";
int Option(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : -1; }
void Frame() { GameHost.NextFrame(); Thread.Sleep(16); }
GameHost.Start(folder);
while (GameHost.Frame <= GameHost.LoadFrame) Frame();
if (Option("--host") > 0)
{
    GameHost.Host(Option("--host"));
    Console.WriteLine("[Game] Hosting on 127.0.0.1:" + Option("--host"));
}
if (Option("--join") > 0) GameHost.Join(Option("--join"));
while (GameHost.Frame < Option("--frames")) Frame();
