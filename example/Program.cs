// The host's part, as the game and BepInEx would do it: load the plug-ins, run frames, then show
// the log, what the last frame drew on screen, and where the settings were saved.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.LowLevel;

int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
string gameRoot = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "roro-game-" + Environment.ProcessId);
Directory.CreateDirectory(gameRoot);

// The engine loads the game's own assemblies before BepInEx starts the plug-ins.
Assembly.Load("RoR2");
Assembly.Load("AsyncManagement");
Chainloader.Start(gameRoot, Assembly.Load("ROR_O"), Assembly.Load("RiskOfOptions"));
for (int i = 0; i < frames; i++) PlayerLoop.RunFrame(1f / 60f);

Console.WriteLine("--- log");
foreach (string line in BepInEx.Logging.Logger.Lines) Console.WriteLine(line);
Console.WriteLine("--- screen (last frame)");
foreach (GUIDrawn drawn in GUI.Drawn) Console.WriteLine(drawn);
Console.WriteLine("--- config");
Console.WriteLine(Chainloader.PluginInfos["net.examplemodder.plugin.roro"].Instance.Config.ConfigFilePath);
