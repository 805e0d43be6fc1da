/*
 * The host example's entry point: dotnet run --project stubs/DspHost -- GALAXY.json [SCRIPT.txt]
 * The current directory is the game folder; the plug-in's config file is under BepInEx/config.
 */
using System;
using UnityEngine;

namespace DspHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DspHost GALAXY.json [SCRIPT.txt]");
                return 2;
            }

            using (Host host = new Host(GalaxyFile.Load(args[0])))
            {
                if (args.Length > 1)
                {
                    host.RunScript(args[1]);
                }
                else
                {
                    host.Execute("key F6");
                    host.Execute("wait 1");
                    host.Execute("screen");
                }
            }
            return 0;
        }
    }
}
