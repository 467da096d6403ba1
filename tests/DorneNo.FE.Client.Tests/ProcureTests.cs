/*
 * Submits the Procure form twice: once signed in, and once after SignInAs(null). When signed in,
 * the page navigates home and the request is both stored under the user's oid and queued. When
 * signed out, the page stays at /procure and no purchaserequests call is sent.
 */
using Bunit;
using DorneNo.FE.Client.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>submit an app purchase request; without a signed-in user nothing is sent.</summary>
public class ProcureTests : ClientTestContext
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Purchase_request_is_stored_and_queued_only_for_a_signed_in_user(bool signedIn)
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("/procure");
        // The oid is captured before any sign-out so that the stored request can later be looked
        // up by it.
        var oid = User!.Oid;
        if (!signedIn)
        {
            SignInAs(null);
        }

        var procure = Render<Procure>();
        procure.WaitForState(() => procure.Instance.State.IsConfigLoaded, Wait);
        var url = "https://apps.apple.example/app/id" + JobData.NewId();
        var fields = procure.FindComponents<FluentTextField>();
        // The first text field takes the app URL, the number field the quantity and the last text
        // field the justification, each set by raising ValueChanged in the dispatcher.
        await procure.InvokeAsync(() => fields[0].Instance.ValueChanged.InvokeAsync(url));
        await procure.InvokeAsync(() => procure.FindComponent<FluentNumberField<int>>().Instance.ValueChanged.InvokeAsync(25));
        await procure.InvokeAsync(() => fields[^1].Instance.ValueChanged.InvokeAsync("Maths classes"));
        procure.Find("form").Submit();

        if (!signedIn)
        {
            Assert.EndsWith("/procure", navigation.Uri);
            // Sent holds the outgoing calls as text, and none of them may mention
            // purchaserequests.
            Assert.DoesNotContain(Sent, s => s.Contains("purchaserequests"));
            return;
        }

        procure.WaitForState(() => navigation.Uri == navigation.BaseUri, Wait);
        var request = Assert.Single(await Storage.GetPurchaseRequestsAsync(requestorId: oid), r => r.AppUrl == url);
        Assert.Equal((25, "Maths classes"), (request.ProcurementQuantity, request.ApprovalJustification));
        // TakeQueuedAsync must find the request's row key on the pendingpurchaserequests queue.
        Assert.True(await TakeQueuedAsync("pendingpurchaserequests", request.RowKey));
    }
}
