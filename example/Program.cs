// The start: the stand-in game loads the plug-in from the game folder given, as the mod loader would, with the
// stand-in auto-translator first when --xunity is given, and then takes the player's commands from standard input.
using System;
using System.Linq;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.WriteLine("usage: dotnet run --project example -- <game folder> [--xunity]");
    return 2;
}
Type[] plugins = args.Contains("--xunity")
    ? new[] { typeof(XUnity.AutoTranslator.Plugin.Core.AutoTranslationPlugin), typeof(BaconTranslations.Plugin) }
    : new[] { typeof(BaconTranslations.Plugin) };
GameLoop.Start(args[0], plugins);
GameLoop.Run(Console.In, Console.Out);
return 0;
