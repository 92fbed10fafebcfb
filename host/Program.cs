/*
 * Parses the command line, checks that the scene is one of Game.BuildScenes and that any script
 * file exists, then boots a Game, loads the scene and runs the script, or standard input, through
 * it. It returns 0 after a run or after --help, and 2 for any bad argument.
 */
using System;
using System.IO;

namespace ChainmailAndLead.Host
{
    // dotnet run --project host -- [--prefs PATH] [--scene NAME] [--camps-only] [script]
    // Reads the commands from the script, or from standard input, and plays them.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string prefs = null, scene = MenuScene.Name, script = null;
            // Defaults to the full battle; --camps-only turns it off, and the flag goes to Boot.
            bool battle = true;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // The length guard means a trailing --prefs or --scene with no value falls
                    // through to default, where its leading "--" gets it reported as unknown.
                    case "--prefs" when i + 1 < args.Length: prefs = args[++i]; break;
                    case "--scene" when i + 1 < args.Length: scene = args[++i]; break;
                    case "--camps-only": battle = false; break;
                    case "--help":
                    case "-h":
                        Console.WriteLine("usage: Host [--prefs PATH] [--scene NAME] [--camps-only] [script]   (scenes: " + string.Join(", ", Game.BuildScenes) + ")");
                        return 0;
                    default:
                        // Only one positional script is allowed; a second one is rejected just
                        // like an unknown option.
                        if (args[i].StartsWith("--") || script != null)
                        {
                            Console.Error.WriteLine("unknown argument: " + args[i]);
                            return 2;
                        }
                        script = args[i];
                        break;
                }
            }
            if (Array.IndexOf(Game.BuildScenes, scene) < 0)
            {
                Console.Error.WriteLine("no scene '" + scene + "' (scenes: " + string.Join(", ", Game.BuildScenes) + ")");
                return 2;
            }
            if (script != null && !File.Exists(script))
            {
                Console.Error.WriteLine("no script file: " + script);
                return 2;
            }

            var game = new Game();
            game.Boot(prefs, battle);
            game.Load(scene);
            // The using block disposes the reader when the script ends, and that includes
            // Console.In when no script file was given.
            using (TextReader input = script != null ? new StreamReader(script) : Console.In)
                game.RunScript(input);
            return 0;
        }
    }
}
