// The host: does Unity's part of creating the scene object with WorldGame and running frames.
using BraleMex;
using UnityEngine;
using UnityStandIn;

namespace BraleMex.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Engine.Start(args);
            new GameObject("WorldGame").AddComponent<WorldGame>();
            return Engine.Run();
        }
    }
}
