// Stand-in for Unity Services' Unity.Services.Authentication: anonymous sign-in gives a local player id.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
        void SignOut(bool clearCredentials = false);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();

        private sealed class LocalAuthentication : IAuthenticationService
        {
            private string playerId;

            public bool IsSignedIn { get; private set; }
            public string PlayerId => IsSignedIn ? playerId : null;

            public Task SignInAnonymouslyAsync()
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    return Task.FromException(new InvalidOperationException("Unity Services must be initialized before signing in."));
                }
                playerId ??= Guid.NewGuid().ToString("N");
                IsSignedIn = true;
                return Task.CompletedTask;
            }

            public void SignOut(bool clearCredentials = false)
            {
                IsSignedIn = false;
                // The same id comes back at the next sign-in unless the credentials are cleared.
                if (clearCredentials)
                {
                    playerId = null;
                }
            }
        }
    }
}
