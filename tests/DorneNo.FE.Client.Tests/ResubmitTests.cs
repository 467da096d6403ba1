/*
 * Renders Home for an admin after seeding one request and its device under that admin's oid. It
 * waits for the Resubmit button and checks that the request's row key reaches the
 * newdeploymentrequests queue.
 */
using Bunit;
using DorneNo.FE.Client.Pages;

namespace DorneNo.FE.Client.Tests;

/// <summary>an admin resubmits an unfinished request; the back-end functions queue it again.</summary>
public class ResubmitTests() : ClientTestContext("fia.tech@fjordvik.example", "admin")
{
    [Fact]
    public async Task Admin_resubmits_the_shown_request_and_the_functions_queue_it()
    {
        var (request, device) = await JobData.RequestAsync(User!.Oid);
        var home = Render<Home>();
        home.WaitForAssertion(() => Assert.Contains(device.SerialNumber, home.Markup), Wait);

        home.WaitForState(() => home.Markup.Contains("Resubmit"), Wait);
        home.FindAll("fluent-button").Single(b => b.TextContent.Contains("Resubmit")).Click();

        Assert.True(await TakeQueuedAsync("newdeploymentrequests", request.RowKey));
    }
}
