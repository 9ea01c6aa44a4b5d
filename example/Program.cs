// The start: the game stand-in with the plug-in, reading console commands from standard input.
//   dotnet run --project example -- --dir DIR [--server PORT | --connect 127.0.0.1:PORT --name NAME] [--dedicated]
using System;
using BepInEx;
using BepInEx.Bootstrap;

GameOptions options = GameOptions.Parse(args);
Paths.SetGameRoot(options.Dir);                        // DIR/BepInEx/config, plugins, LogOutput.log
var game = new GameHost(options);                      // the game: console, HUD, popups, network
Chainloader.Start(typeof(WorldCache.Plugin).Assembly); // WorldCache and DIR/BepInEx/plugins/*.dll
game.Run(Console.In);                                  // one command a line until quit
