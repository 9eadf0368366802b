// Stand-in for Unity Services' Unity.Services.Authentication: anonymous sign-in on this machine.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();

        private sealed class LocalAuthentication : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }

            // As in Unity, signing in needs the services initialised first.
            public async Task SignInAnonymouslyAsync()
            {
                await Task.Yield();
                if (!UnityServices.Initialized)
                {
                    throw new InvalidOperationException("Unity Services must be initialized before signing in.");
                }
                IsSignedIn = true;
            }
        }
    }
}
