/*
 * Covers the Deploy page in two modes. Signed in, the user chooses a location, apps and devices.
 * On a device, the page is opened with an sn query, the device is fixed and "Choose devices" is
 * not offered. RenderDeploy renders the page next to a dialog provider and keeps the whole tree in
 * a field, because Pick looks for picker dialogs in that tree. A valid submit returns to the base
 * URI, stores the request and queues its row key on "newdeploymentrequests". An invalid submit
 * shows its errors and stores nothing.
 */
using Bunit;
using Bunit.Rendering;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Pages;
using DorneNo.FE.Client.Pages.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>request apps on devices through the Deploy form, with its checks.</summary>
public class DeployTests : ClientTestContext
{
    // The iOS VPP apps and managed devices of the Graph seed: the signed-in form offers only what Graph lists.
    const string Pages = "50000000-0000-0000-0000-000000000001", Keynote = "50000000-0000-0000-0000-000000000002";

    /// <summary>
    /// Resolved on each use from the test services, so it is the same manager the page navigates
    /// with.
    /// </summary>
    NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// For an on-device render, SignInAs(null) and OnDevice run before navigation and the serial
    /// number goes into the sn query.
    /// </summary>
    IRenderedComponent<Deploy> RenderDeploy(string? onDevice = null)
    {
        if (onDevice != null)
        {
            SignInAs(null);
            OnDevice(onDevice);
        }

        Navigation.NavigateTo(onDevice == null ? "/deploy" : "/deploy?sn=" + onDevice);
        // The dialog provider is rendered beside Deploy so the picker dialogs can appear in this
        // same tree.
        page = Render(b =>
        {
            b.OpenComponent<FluentDialogProvider>(0);
            b.CloseComponent();
            b.OpenComponent<Deploy>(1);
            b.CloseComponent();
        });
        var deploy = page.FindComponent<Deploy>();
        // Tests must not act before the page reports its configuration loaded.
        deploy.WaitForState(() => deploy.Instance.State.IsConfigLoaded, Wait);
        return deploy;
    }

    /// <summary>
    /// Set by RenderDeploy; Pick reads it, so RenderDeploy has to run first.
    /// </summary>
    IRenderedComponent<ContainerFragment> page = null!;

    /// <summary>Opens a picker dialog, adds the items whose row key is given, saves.</summary>
    void Pick<TItem>(string button, Func<TItem, string> rowKey, params string[] rowKeys) where TItem : IComponent
    {
        // The click's task is discarded rather than awaited; the dialog is driven by waiting for
        // its items to render.
        _ = page.FindAll("fluent-button").Single(b => b.TextContent.Contains(button)).ClickAsync(new());
        foreach (var key in rowKeys)
        {
            // Each key waits for its item to render, then the item's first button is clicked to
            // add it.
            page.WaitForState(() => page.FindComponents<TItem>().Any(i => rowKey(i.Instance) == key), Wait);
            page.FindComponents<TItem>().First(i => rowKey(i.Instance) == key).Find("fluent-button").Click();
        }

        // Save is found by trimmed text, and the wait ends once no dialog is left open.
        page.FindComponent<FluentDialog>().FindAll("fluent-button").Single(b => b.TextContent.Trim() == "Save").Click();
        page.WaitForState(() => page.FindComponents<FluentDialog>().Count == 0, Wait);
    }

    /// <summary>
    /// Fails unless exactly one stored request of this requestor matches.
    /// </summary>
    static async Task<DeployRequestEntity> StoredAsync(string requestorId, Predicate<DeployRequestEntity> match) =>
        Assert.Single(await Storage.GetDeploymentRequestsAsync(requestorId: requestorId), match);

    [Fact]
    public async Task Signed_in_request_for_two_apps_on_two_devices_is_stored_and_queued()
    {
        await JobData.AppAsync(Pages);
        await JobData.AppAsync(Keynote);
        // "T" plus the first five characters of a new id gives a short unique location row key.
        var location = new LocationEntity("T" + JobData.NewId()[..5], "Test " + JobData.NewId());
        Assert.True(await Storage.SaveLocationAsync(location));
        var devices = new[] { await JobData.DeviceAsync("40000000-0000-0000-0000-000000000001", location.RowKey), await JobData.DeviceAsync("40000000-0000-0000-0000-000000000002", location.RowKey) };
        var deploy = RenderDeploy();
        deploy.WaitForState(() => deploy.Markup.Contains(location.DisplayName), Wait);
        var select = deploy.FindComponent<FluentSelect<LocationEntity>>().Instance;
        // The option is chosen by raising SelectedOptionChanged with the item whose row key
        // matches the saved location.
        await deploy.InvokeAsync(() => select.SelectedOptionChanged.InvokeAsync(select.Items!.Single(l => l.RowKey == location.RowKey)));

        Pick<DeployFormAppItem>("Choose apps", i => i.App.RowKey, Pages, Keynote);
        Pick<DeployFormDeviceItem>("Choose devices", i => i.Device.RowKey, devices[0].RowKey, devices[1].RowKey);
        deploy.Find("form").Submit();

        deploy.WaitForState(() => Navigation.Uri == Navigation.BaseUri, Wait);
        var request = await StoredAsync(User!.Oid, r => r.LocationRowKey == location.RowKey);
        // Both sides are ordered, so the order of picking doesn't matter.
        Assert.Equal([Pages, Keynote], (await Storage.GetDeploymentRequestAppStatusesAsync(request.RowKey)).Select(s => s.AppRowKey).Order());
        Assert.Equal(devices.Select(d => d.RowKey).Order(), (await Storage.GetDeploymentRequestDeviceStatusesAsync(request.RowKey)).Select(s => s.DeviceRowKey).Order());
        Assert.True(await TakeQueuedAsync("newdeploymentrequests", request.RowKey));
    }

    [Fact]
    public async Task On_device_request_with_a_contact_email_is_stored_and_queued()
    {
        // An app that requires approval should give the pending approval status.
        var app = await JobData.AppAsync(requiresApproval: true);
        var device = await JobData.DeviceAsync(JobData.NewId());
        var deploy = RenderDeploy(device.SerialNumber);
        Assert.Contains(device.SerialNumber, deploy.Markup);
        Assert.DoesNotContain("Choose devices", deploy.Markup);

        Pick<DeployFormAppItem>("Choose apps", i => i.App.RowKey, app.RowKey);
        var fields = deploy.FindComponents<FluentTextField>();
        // This depends on field order: the second-to-last text field is the justification and the
        // last is the contact email.
        await deploy.InvokeAsync(() => fields[^2].Instance.ValueChanged.InvokeAsync("For the maths class"));
        await deploy.InvokeAsync(() => fields[^1].Instance.ValueChanged.InvokeAsync("pupil.parent@fjordvik.example"));
        deploy.Find("form").Submit();

        deploy.WaitForState(() => Navigation.Uri == Navigation.BaseUri, Wait);
        // On-device requests are stored with the serial number as requestor id.
        var request = await StoredAsync(device.SerialNumber, _ => true);
        Assert.Equal(("pupil.parent@fjordvik.example", "For the maths class"), (request.ContactEmailAddress, request.ApprovalJustification));
        Assert.Equal(StringConstants.APP_STATUS_DEPLOYMENT_APPROVAL_PENDING, Assert.Single(await Storage.GetDeploymentRequestAppStatusesAsync(request.RowKey)).ApprovalStatus);
        Assert.Equal(device.RowKey, Assert.Single(await Storage.GetDeploymentRequestDeviceStatusesAsync(request.RowKey)).DeviceRowKey);
        Assert.True(await TakeQueuedAsync("newdeploymentrequests", request.RowKey));
    }

    /// <summary>
    /// Signed in with nothing chosen, the app and device errors appear. On a device, with an app
    /// that needs approval and a billing code, only the three field errors appear.
    /// </summary>
    [Theory]
    [InlineData(false, false, "Choose at least one app. Choose at least one device.")]
    [InlineData(true, true, "Enter a billing code. Enter a justification. Enter a contact email address.")]
    public async Task Submit_shows_the_form_errors_and_sends_nothing(bool onDevice, bool chooseApp, string errors)
    {
        var app = await JobData.AppAsync(requiresApproval: true, requiresBillingCode: true);
        var device = await JobData.DeviceAsync(JobData.NewId());
        var deploy = RenderDeploy(onDevice ? device.SerialNumber : null);
        if (chooseApp)
        {
            Pick<DeployFormAppItem>("Choose apps", i => i.App.RowKey, app.RowKey);
        }

        deploy.Find("form").Submit();

        // Messages are joined in this fixed order, so each case's expected text must list them in
        // the same order.
        string[] all = ["Choose at least one app.", "Choose at least one device.", "Enter a billing code.", "Enter a justification.", "Enter a contact email address."];
        deploy.WaitForAssertion(() => Assert.Equal(errors, string.Join(' ', all.Where(e => deploy.Markup.Contains(e)))), Wait);
        // A failed submit stays on the deploy URI, including its sn query.
        Assert.EndsWith("/deploy" + (onDevice ? "?sn=" + device.SerialNumber : ""), Navigation.Uri);
        // Nothing is stored under the device's serial number.
        Assert.Empty(await Storage.GetDeploymentRequestsAsync(requestorId: device.SerialNumber));
    }
}
