// Stand-in for the MSAL script of Microsoft.Authentication.WebAssembly.Msal, not the real one: stubs/StandIn serves it
// at _content/Microsoft.Authentication.WebAssembly.Msal/AuthenticationService.js. It answers the calls of the client's
// RemoteAuthenticationService (init, getUser, getAccessToken, signIn, completeSignIn, signOut, completeSignOut) with
// the result shapes of the real script, signing in the user the host's settings name with the token the host issues
// (POST {auth.authority}/token). The signed-in state is kept in sessionStorage; signing out clears it.
(function () {
    const storageKey = 'StandIn.SignIn';
    let settings = { auth: {}, defaultAccessTokenScopes: [] };

    const signedIn = () => {
        const stored = JSON.parse(sessionStorage.getItem(storageKey) ?? 'null');
        return stored && new Date(stored.expiresOn) > new Date() ? stored : null;
    };

    window.AuthenticationService = {
        init: async (options) => { settings = options; },

        // The claims of the signed-in user, or undefined when nobody is signed in.
        getUser: async () => signedIn()?.idTokenClaims,

        getAccessToken: async (options) => {
            const current = signedIn();
            if (!current) {
                return { status: 'requiresRedirect' };
            }

            const scopes = options?.scopes?.length ? options.scopes : (settings.defaultAccessTokenScopes ?? []);
            return { status: 'success', token: { value: current.accessToken, expires: current.expiresOn, grantedScopes: scopes } };
        },

        signIn: async (context) => {
            try {
                const response = await fetch(`${settings.auth.authority.replace(/\/$/, '')}/token`, { method: 'POST' });
                if (!response.ok) {
                    return { status: 'failure', errorMessage: `Sign-in failed: ${response.status} ${await response.text()}` };
                }

                sessionStorage.setItem(storageKey, JSON.stringify(await response.json()));
                return { status: 'success', state: context?.state };
            } catch (error) {
                return { status: 'failure', errorMessage: error.message };
            }
        },

        // Sign-in and sign-out finish at once, so no redirect ever comes back to complete.
        completeSignIn: async () => ({ status: 'operationCompleted' }),

        signOut: async (context) => {
            sessionStorage.removeItem(storageKey);
            return { status: 'success', state: context?.state };
        },

        completeSignOut: async () => ({ status: 'operationCompleted' })
    };
})();
