using System;
using System.Collections.Generic;
using Solnorel.Launcher;
using UnityEngine.StandIn;

namespace Solnorel.Player
{
    // The start: hands the build list and the scene builders to the stand-in's player.
    public static class Program
    {
        // Scene builders by scene path: each creates what that scene holds.
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>
        {
            [MenuScenes.Menu] = MainMenuScene.Build,
            [PrototypeScene.Path] = PrototypeScene.Build,
        };

        static Program() { foreach (var path in NightScene.Paths) Builders[path] = () => NightScene.Build(path); }

        public static int Main(string[] args) => UnityEngine.StandIn.Player.Run(MenuScenes.BuildScenes, Builders, args, Console.In);
    }
}
