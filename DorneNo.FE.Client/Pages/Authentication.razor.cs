using Microsoft.AspNetCore.Components;

namespace DorneNo.FE.Client.Pages;

/// <summary>
/// Sign-in, sign-out and their callbacks.
/// </summary>
public partial class Authentication
{
    [Parameter]
    public string? Action { get; set; }
}
