// Stand-in for Unity Services' Unity.Services.Core (UnityServices); Unity.Services.Core.Environments is imported only.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    // There is no cloud: initialising only marks the services ready on this machine.
    public static class UnityServices
    {
        internal static bool Initialized;

        public static async Task InitializeAsync()
        {
            await Task.Yield();
            Initialized = true;
        }
    }
}

namespace Unity.Services.Core.Environments
{
    internal static class NamespacePlaceholder
    {
    }
}
