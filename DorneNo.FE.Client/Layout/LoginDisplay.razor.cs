/*
 * Derives a short display name for the signed-in user from the authentication state each time
 * parameters are set, and starts login or logout by navigating to the authentication routes.
 */
namespace DorneNo.FE.Client.Layout
{
    public partial class LoginDisplay : ClientComponentBase
    {
        private String DisplayName { get; set; } = String.Empty;

        public void BeginLogOut()
        {
            Navigator?.NavigateToLogout("authentication/logout");
        }

        public void BeginLogIn()
        {
            Navigator?.NavigateToLogin("authentication/login");
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync().ConfigureAwait(false);
            try
            {
                if (AuthenticationStateTask != null)
                {
                    var authenticationState = await AuthenticationStateTask.ConfigureAwait(false);

                    if (authenticationState.User.Identity != null && authenticationState.User.Identity.IsAuthenticated)
                    {
                        var userInfo = authenticationState.User.Claims.Where(i => i.Type == "name").Select(i => i.Value).FirstOrDefault();
                        if (!string.IsNullOrEmpty(userInfo))
                        {
                            // The name claim is used first: a value containing ", " is read as
                            // "Last, First" and its final part kept, e.g. "Smith, Jane" gives
                            // "Jane"; otherwise the first space-separated word is kept, e.g. "Jane
                            // Smith" gives "Jane".
                            if (userInfo.Contains(", ", StringComparison.OrdinalIgnoreCase))
                            {
                                DisplayName = userInfo.Split(", ").LastOrDefault() ?? String.Empty;
                            }
                            else
                            {
                                DisplayName = userInfo.Split(" ").FirstOrDefault() ?? String.Empty;
                            }

                        }
                        else
                        {
                            // Without a name claim, the identity's Name is used, or an empty
                            // string.
                            DisplayName = authenticationState.User.Identity?.Name ?? String.Empty;
                        }
                    }
                    else
                    {
                        // A signed-out user gets an empty name, which clears any earlier value.
                        DisplayName = String.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, leaving DisplayName as it was.
                DorneNoLogger?.LogErrorMessage(ex, ex.Message);
            }
        }
    }
}
