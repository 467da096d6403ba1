/*
 * Stores apps, devices and deployment requests through the host's storage service, each under
 * fresh ids, then renders the client's home and request detail pages against the in-process host
 * and waits up to Wait for their markup or recorded calls. JobData builds the data. HistoryTests
 * runs signed in as the seeded teacher and checks what the home page shows for the user or for a
 * device, and that the detail page moves on after a refused request.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Pages;
using DorneNo.FE.Client.Pages.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace DorneNo.FE.Client.Tests;

/// <summary>Data of the history, resubmit, deploy and procure tests made through DorneNo.Common, new for each test.</summary>
static class JobData
{
    /// <summary>
    /// Takes 12 hex characters of a new GUID in upper case, such as "3F2A9C01B7D4", so rows stay
    /// apart from other tests' rows in the shared storage.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    public static async Task<AppEntity> AppAsync(string? id = null, bool requiresApproval = false, bool requiresBillingCode = false)
    {
        var app = new AppEntity(id ?? NewId()) { DisplayName = "App " + NewId(), Publisher = "Test", LicenseCount = 10, LicenseCountUsed = 1, Platform = "iOS",
            RequiresApproval = requiresApproval, RequiresBillingCode = requiresBillingCode };
        // Asserting the save stops the test at the storage call instead of later at a missing row
        // in the markup.
        Assert.True(await ClientTestContext.Storage.SaveAppAsync(app));
        return app;
    }

    public static async Task<DeviceEntity> DeviceAsync(string managedDeviceId, string locationRowKey = "none")
    {
        var serial = "T" + NewId();
        var device = new DeviceEntity(managedDeviceId) { SerialNumber = serial, DisplayName = "Device " + serial, LocationRowKey = locationRowKey, Platform = "iOS" };
        Assert.True(await ClientTestContext.Storage.SaveDeviceAsync(device));
        return device;
    }

    /// <summary>A request of the requestor for two new apps on a new device, as the FE server stores one.</summary>
    public static async Task<(DeployRequestEntity Request, DeviceEntity Device)> RequestAsync(string requestorId)
    {
        var device = await DeviceAsync(NewId());
        var request = new DeployRequestEntity(requestorId) { StartDateTime = DateTimeOffset.UtcNow, Action = "Install", LocationRowKey = "none" };
        Assert.True(await ClientTestContext.Storage.SaveDeploymentRequestAsync(request));
        // Two apps and one device make home's summary read "2 apps to 1 device(s)".
        foreach (var app in new[] { await AppAsync(), await AppAsync() })
        {
            Assert.True(await ClientTestContext.Storage.SaveDeploymentRequestAppStatusAsync(new(request.RowKey, app.RowKey)));
        }

        Assert.True(await ClientTestContext.Storage.SaveDeploymentRequestDeviceStatusAsync(new(request.RowKey, device.RowKey)));
        return (request, device);
    }
}

/// <summary>own (or this device's) request history and a request's detail.</summary>
public class HistoryTests() : ClientTestContext(Teacher)
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Home_shows_the_newest_request_of_the_user_or_of_the_device(bool onDevice)
    {
        // The request is stored under the signed-in teacher's oid, so home can find it for that
        // user.
        var (_, device) = await JobData.RequestAsync(User!.Oid);
        if (onDevice)
        {
            // On a device nobody is signed in; the serial is in browser storage and in ?sn=, so
            // the request is found through the device and the teacher's name must not show.
            SignInAs(null);
            OnDevice(device.SerialNumber);
            Services.GetRequiredService<NavigationManager>().NavigateTo("/?sn=" + device.SerialNumber);
        }

        var home = Render<Home>();

        home.WaitForAssertion(() => Assert.Contains(device.SerialNumber, home.Markup), Wait);
        Assert.Contains(device.DisplayName, home.Markup);
        Assert.Contains("You asked to deploy 2 apps to 1 device(s).", home.Markup);
        Assert.Equal(!onDevice, home.Markup.Contains("Tom Teacher"));
    }

    [Fact]
    public async Task A_request_the_host_refuses_leaves_the_detail_to_the_next_one()
    {
        var (refused, _) = await JobData.RequestAsync("someone-else");
        var (own, device) = await JobData.RequestAsync(User!.Oid);

        var detail = Render<DeployRequestDetail>(p => p.Add(d => d.SelectedRequest, refused));
        // Waiting for the GET in Sent ensures the refused request was asked for before the detail
        // is rendered again with the user's own request.
        detail.WaitForAssertion(() => Assert.Contains($"GET /deployrequests/{refused.RowKey}", Sent), Wait);
        detail.Render(p => p.Add(d => d.SelectedRequest, own));

        detail.WaitForAssertion(() => Assert.Contains(device.SerialNumber, detail.Markup), Wait);
    }
}
