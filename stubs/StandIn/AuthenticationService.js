// Stand-in for the MSAL script of Microsoft.Authentication.WebAssembly.Msal, not the real one: stubs/StandIn serves it
// at _content/Microsoft.Authentication.WebAssembly.Msal/AuthenticationService.js. It answers the calls of the client's
// RemoteAuthenticationService (init, getUser, getAccessToken, signIn, completeSignIn, signOut, completeSignOut) with
// the result shapes of the real script, signing in the user the host's settings name with the token the host issues
// (POST {auth.authority}/token). The signed-in state is kept in sessionStorage; signing out clears it. Like MSAL's
// redirect mode, signing in leaves the page: the app starts again at the sign-in callback (auth.redirectUri), signed in
// from its start, and completeSignIn there hands back the state signIn was given.
(function () {
    const storageKey = 'StandIn.SignIn';
    const stateKey = 'StandIn.SignIn.State';
    let settings = { auth: {} };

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

            // Like MSAL, the scopes granted are those the issued token carries (its scp claim).
            const scopes = (current.idTokenClaims?.scp ?? '').split(' ').filter(scope => scope);
            return { status: 'success', token: { value: current.accessToken, expires: current.expiresOn, grantedScopes: scopes } };
        },

        signIn: async (context) => {
            try {
                const response = await fetch(`${settings.auth.authority.replace(/\/$/, '')}/token`, { method: 'POST' });
                if (!response.ok) {
                    return { status: 'failure', errorMessage: `Sign-in failed: ${response.status} ${await response.text()}` };
                }

                sessionStorage.setItem(storageKey, JSON.stringify(await response.json()));
                sessionStorage.setItem(stateKey, JSON.stringify(context?.state ?? null));
                location.assign(settings.auth.redirectUri);
                return { status: 'redirect' };
            } catch (error) {
                return { status: 'failure', errorMessage: error.message };
            }
        },

        completeSignIn: async () => {
            const state = sessionStorage.getItem(stateKey);
            sessionStorage.removeItem(stateKey);
            return state === null ? { status: 'operationCompleted' } : { status: 'success', state: JSON.parse(state) };
        },

        // Sign-out finishes at once, so no redirect ever comes back to complete it.
        signOut: async (context) => {
            sessionStorage.removeItem(storageKey);
            return { status: 'success', state: context?.state };
        },

        completeSignOut: async () => ({ status: 'operationCompleted' })
    };
})();
