/*
 * Covers the Requests tab: it filters the listed deployment requests by device and by user through
 * two autocompletes, opens one request's detail and resubmits it, and checks that a switch hides
 * completed requests. The helpers drive the Fluent components by raising their callbacks in the
 * renderer's dispatcher. The list is read as the listbox markup, so a row key in that markup means
 * the request is shown.
 */
using Bunit;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>the Requests tab: all requests filtered by device and by user; a request's detail; resubmit.</summary>
public class RequestsTabTests : ClientTestContext
{
    static string Listed(IRenderedComponent<RequestsTab> tab) => tab.FindComponent<FluentListbox<DeployRequestEntity>>().Markup;

    /// <summary>What the tab's search offers for the text, once its data has come.</summary>
    static async Task<T> FindAsync<T>(IRenderedComponent<RequestsTab> tab, string text)
    {
        // Retries the search every 200 ms because the tab's data may not have arrived yet. After
        // Wait the last result is returned to Assert.Single, which then fails on an empty result.
        for (var until = DateTime.UtcNow + Wait; ; await Task.Delay(200))
        {
            var search = new OptionsSearchEventArgs<T> { Text = text };
            await tab.InvokeAsync(() => tab.FindComponent<FluentAutocomplete<T>>().Instance.OnOptionsSearch.InvokeAsync(search));
            // A result with more than one option also fails Assert.Single, so the text must match
            // exactly one option; the unique ids in the test data ensure this.
            if (search.Items?.Any() == true || DateTime.UtcNow > until)
            {
                return Assert.Single(search.Items!);
            }
        }
    }

    /// <summary>
    /// Passing no items clears the autocomplete's selection.
    /// </summary>
    static Task SelectAsync<T>(IRenderedComponent<RequestsTab> tab, params T[] items) =>
        tab.InvokeAsync(() => tab.FindComponent<FluentAutocomplete<T>>().Instance.SelectedOptionsChanged.InvokeAsync(items));

    [Fact]
    public async Task Admin_filters_requests_by_device_and_by_user_opens_one_and_resubmits_it()
    {
        // Two users with unique names each get one request, so each filter must keep one request
        // and drop the other.
        var users = new[] { new UserEntity(JobData.NewId()) { DisplayName = "Zoe " + JobData.NewId() }, new UserEntity(JobData.NewId()) { DisplayName = "Zed " + JobData.NewId() } };
        foreach (var user in users)
        {
            Assert.True(await Storage.SaveUserAsync(user));
        }

        var (first, firstDevice) = await JobData.RequestAsync(users[0].RowKey);
        var (second, secondDevice) = await JobData.RequestAsync(users[1].RowKey);
        var tab = (await this.OpenAsync<RequestsTab>("requests")).Tab;
        // Filtering starts only once the list has loaded and shows the second request.
        tab.WaitForAssertion(() => Assert.Contains(second.RowKey, Listed(tab)), Wait);

        await SelectAsync(tab, await FindAsync<DeviceItemDto>(tab, firstDevice.SerialNumber));
        tab.WaitForAssertion(() => Assert.DoesNotContain(second.RowKey, Listed(tab)), Wait);
        Assert.Contains(first.RowKey, Listed(tab));
        // Clearing the device filter first leaves the user filter alone to decide what is listed.
        await SelectAsync<DeviceItemDto>(tab);
        await SelectAsync(tab, await FindAsync<UserEntity>(tab, users[1].DisplayName!));
        tab.WaitForAssertion(() => Assert.DoesNotContain(first.RowKey, Listed(tab)), Wait);
        Assert.Contains(second.RowKey, Listed(tab));

        // The listbox value is the request's row key, and setting it opens that request in the
        // detail.
        await tab.InvokeAsync(() => tab.FindComponent<FluentListbox<DeployRequestEntity>>().Instance.ValueChanged.InvokeAsync(second.RowKey));
        var detail = tab.FindComponent<DeployRequestDetail>();
        detail.WaitForAssertion(() => Assert.Contains(secondDevice.SerialNumber, detail.Markup), Wait);
        // Resubmit can render later than the serial number, so the test waits for it before
        // clicking.
        detail.WaitForState(() => detail.Markup.Contains("Resubmit"), Wait);
        detail.Click("Resubmit");
        Assert.True(await TakeQueuedAsync("newdeploymentrequests", second.RowKey));
    }

    [Fact]
    public async Task Only_incomplete_hides_completed_requests_in_both_spellings()
    {
        var requestor = JobData.NewId();
        var requests = new List<DeployRequestEntity>();
        // Both completed constants, current and legacy, are stored next to one in-progress
        // request; only the in-progress request may survive the switch.
        foreach (var status in new[] { StringConstants.DEPLOYMENT_STATUS_COMPLETED, StringConstants.LEGACY_DEPLOYMENT_STATUS_COMPLETED, StringConstants.DEPLOYMENT_STATUS_IN_PROGRESS })
        {
            var request = new DeployRequestEntity(requestor) { StartDateTime = DateTimeOffset.UtcNow, Status = status };
            Assert.True(await Storage.SaveDeploymentRequestAsync(request));
            requests.Add(request);
        }

        var tab = (await this.OpenAsync<RequestsTab>("requests")).Tab;
        tab.WaitForAssertion(() => Assert.All(requests, r => Assert.Contains(r.RowKey, Listed(tab))), Wait);

        // Setting the switch to true turns on only-incomplete.
        await tab.InvokeAsync(() => tab.FindComponent<FluentSwitch>().Instance.ValueChanged.InvokeAsync(true));

        tab.WaitForAssertion(() => Assert.DoesNotContain(requests[0].RowKey, Listed(tab)), Wait);
        Assert.DoesNotContain(requests[1].RowKey, Listed(tab));
        Assert.Contains(requests[2].RowKey, Listed(tab));
    }
}
