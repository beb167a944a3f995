// The host's part and no more: starts the stand-in server on the built mod folder (the data folder,
// with ModConfig/, is the working directory), which runs the mod's Core through StartPre, Start,
// AssetsFinalize and StartServerSide and prints its log, then shuts it down.
using System;
using System.IO;
using HostStandIn;

string modFolder = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
using var server = GameHost.Start(modFolder, Directory.GetCurrentDirectory());
