// The runner: does Unity's part for the game assembly - boots it (its [RuntimeInitializeOnLoadMethod]
// methods build the scene) and runs frames until Application.Quit. Arguments reach the game through
// Environment.GetCommandLineArgs().
using System.Reflection;
using UnityEngine.Host;

static class Program
{
    static int Main()
    {
        Engine.Boot(Assembly.Load("Game"));
        return Engine.Run();
    }
}
