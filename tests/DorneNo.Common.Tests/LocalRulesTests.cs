// Entity properties are non-nullable strings; the cases set them to null on purpose.
#pragma warning disable CS8601, CS8625
using System.Text.Json;
using DorneNo.Common.Entities;
using DorneNo.Common.Repositories;
using Lumagate.Data.TableStorage;
using Microsoft.Graph.Models;
using Xunit;
using Beta = Microsoft.Graph.Beta.Models;
using static DorneNo.Common.Tests.LocalJobsTests;

namespace DorneNo.Common.Tests;

/// <summary>The rules the local jobs rest on.</summary>
public class LocalRulesTests
{
    /// <summary>
    /// Platform labels: null and tvOS map to iOS, macOS to Mac, windows10 to Win and AndroidForWork
    /// to Android.
    /// </summary>
    [Theory]
    [InlineData(null, "iOS")]
    [InlineData("macOS", "Mac")]
    [InlineData("windows10", "Win")]
    [InlineData("AndroidForWork", "Android")]
    [InlineData("tvOS", "iOS")]
    public void AppGroupName_PerPlatform(string? platform, string label)
    {
        // VppTokenId alone, with no AppTokenRowKey, finds token t1, and its name "north" becomes
        // NORTH.
        var app = new AppEntity { DisplayName = "Maps", VppTokenId = "t1", Platform = platform };
        Assert.Equal($"Z-AG-NORTH-{label}-Install-Maps", app.GetInstallGroupName([new AppTokenEntity { RowKey = "t1", DisplayName = "north" }]));
    }

    /// <summary>
    /// Worked: " z-sg" is trimmed and upper-cased to Z-SG-, an empty prefix leaves just "AB1-", and
    /// the short code All adds no code segment.
    /// </summary>
    [Theory]
    [InlineData(" a.b ", " z-sg", "Z-SG-AB-")]
    [InlineData("ab1", "", "AB1-")]
    [InlineData("All", "Z-DG", "Z-DG-")]
    public void LocationGroupNamePrefix_PerLocation(string shortCode, string prefix, string expected)
        => Assert.Equal(expected, new LocationEntity { ShortCode = shortCode }.BuildLocationGroupNamePrefix(prefix));

    /// <summary>
    /// The rule start depends on the settings. With no site URL it is a display-name prefix test.
    /// With a site URL it is a regex of one to three digits, a hyphen, the code and optional
    /// hyphenated parts. An enabled extension attribute gives an equality test on it, and the short
    /// code all drops the location clause.
    /// </summary>
    [Theory]
    [InlineData("ab1", null, null, "(device.displayName -startsWith \"AB1\") -and ((device.deviceOSType -eq \"iOS\")")]
    [InlineData("ab1", "https://ldcsb.example", null, "(device.displayName -match \"^([0-9]|[0-9][0-9]|[0-9][0-9][0-9])\\-AB1(\\-([A-Za-z0-9]*))*$\") -and")]
    [InlineData("ab1", "https://ldcsb.example", "extensionAttribute3", "(device.extensionAttribute3 -eq \"AB1\") -and")]
    [InlineData("all", null, null, "((device.deviceOSType -eq \"iOS\")")]
    public void DynamicGroupRule_PerLocationAndSetting(string shortCode, string? site, string? attribute, string ruleStart)
    {
        // The extension-attribute flag is on exactly when an attribute name is given.
        var configuration = new ConfigurationEntity { BESiteUrl = site, EnableAadExtensionAttributeUsedForLocationDeviceGroups = attribute != null, AadExtensionAttributeNameForDeviceLocationShortCode = attribute };
        var dynamic = new LocationDynamicGroupMapping(new LocationEntity { ShortCode = shortCode }, configuration);
        Assert.StartsWith(ruleStart, dynamic.IosGroupRule);
        // The filter mapping, built without configuration, must agree with the dynamic mapping on
        // the iOS group name and the AutoPilot rule.
        var filter = new LocationDeviceFilterMapping(new LocationEntity { ShortCode = shortCode });
        Assert.Equal(dynamic.IosGroupName, filter.IosGroupName);
        Assert.Equal(dynamic.AutoPilotGroupRule, filter.AutoPilotGroupRule);
    }

    // The token prefix tells apart tokens sharing a first word; app entities and Graph VPP apps of one token get one prefix.
    [Theory]
    [InlineData("North Campus|South Campus", "North")]
    [InlineData("District North|District South", "District-North")]
    [InlineData("District-North|District-North-2", "District-North-2024-10-05-10-20-30")]
    [InlineData("North|North Campus", "North-2024-10-05-10-20-30")]
    public void TokenPrefix_TellsApartSimilarTokens(string names, string expected)
    {
        // All tokens share one creation time, so any date suffix is fixed at 2024-10-05-10-20-30.
        var tokens = names.Split('|').Select((n, i) => new AppTokenEntity { RowKey = $"t{i}", DisplayName = n, DateCreatedUtc = new DateTimeOffset(2024, 10, 5, 10, 20, 30, TimeSpan.Zero) }).ToList();
        // The rows show three outcomes. Distinct first words give "North". A shared first word
        // gives the first two words hyphenated, "District-North". District-North against
        // District-North-2, and North against North Campus, give the name plus the creation time.
        Assert.Equal(expected, In("en-US", () => new AppEntity { AppTokenRowKey = "t0" }.GetTokenPrefixForGroupName(tokens)));
        // Graph iOS and macOS VPP apps reach the same prefix through VppTokenId.
        Assert.Equal(expected, In("en-US", () => new Beta.IosVppApp { VppTokenId = "t0" }.GetTokenPrefixForGroupName(tokens)));
        Assert.Equal(expected, In("en-US", () => new Beta.MacOsVppApp { VppTokenId = "t0" }.GetTokenPrefixForGroupName(tokens)));
    }

    /// <summary>
    /// Worked: accents fold (é to e), and punctuation and symbols such as ™, &amp;, • and – are
    /// removed. The double space left by &amp; collapses and the ends are trimmed. Null gives an
    /// empty string.
    /// </summary>
    [Theory]
    [InlineData("  Café, Pro™ & A•B–C ", "Cafe Pro ABC")]
    [InlineData(null, "")]
    public void RemoveSpecialCharacters_StripsAndCollapses(string? text, string expected) => Assert.Equal(expected, text.RemoveSpecialCharacters());

    // Status per state: the shipped texts equal the code's own (null localizer), French equals the French the code gives.
    [Theory]
    [InlineData(false, "DeploymentSubmitted", "In Progress")]
    [InlineData(false, "Completed", "Completed")]
    [InlineData(false, "DeploymentCompletedWithExceptions", "Completed with Exceptions")]
    [InlineData(false, "completed", "Unavailable")]
    [InlineData(true, "PurchaseRequestSubmitted", "In Progress")]
    [InlineData(true, "PurchaseRequestCompleted", "Completed")]
    [InlineData(true, "PurchaseRequestCompletedWithExceptions", "Completed with Exceptions")]
    [InlineData(true, null, "Unavailable")]
    public void RequestStatus_PerState(bool purchase, string? status, string expected)
    {
        // The localizer overload; a null localizer falls back to the built-in English.
        Func<Microsoft.Extensions.Localization.IStringLocalizer?, string> text = l => purchase ? new PurchaseRequestEntity { Status = status }.GetLocalizedStatus(l) : new DeployRequestEntity { Status = status }.GetLocalizedStatus(l);
        // The bool overload; true asks for the built-in French.
        Func<bool, string> fixedText = fr => purchase ? new PurchaseRequestEntity { Status = status }.GetLocalizedStatus(fr) : new DeployRequestEntity { Status = status }.GetLocalizedStatus(fr);
        // All three must agree: built-in English, localized English, and localized French matching
        // built-in French. Status keys match case-sensitively, so "completed" and null both give
        // Unavailable.
        Assert.Equal(expected, text(null));
        Assert.Equal(expected, In("en-US", () => text(Loc)));
        Assert.Equal(fixedText(true), In("fr-CA", () => text(Loc)));
    }

    /// <summary>
    /// Worked: an approved app that is still Pending reads "In Progress". A status without an
    /// approval passes through unchanged ("Custom"), and an empty status falls back to "In
    /// Progress".
    /// </summary>
    [Theory]
    [InlineData("DeploymentApprovalPending", "Pending", "Install", "Submitted for Approval")]
    [InlineData("DeploymentApprovalNotRequired", "Assigned", "Remove", "Marked for Removal")]
    [InlineData("DeploymentApprovalApproved", "Assigned", "Install", "Assigned to device(s)")]
    [InlineData("DeploymentApprovalApproved", "Pending", "Install", "In Progress")]
    [InlineData("DeploymentApprovalRejected", "NotAssigned", "Install", "Not Assigned")]
    [InlineData("PurchaseApprovalRejected", "Pending", "Install", "Purchase rejected")]
    [InlineData(null, "Custom", "Install", "Custom")]
    [InlineData(null, "", "Install", "In Progress")]
    public void AppDeploymentStatus_PerState(string? approval, string appStatus, string action, string expected)
    {
        var status = new DeployRequestAppStatusEntity { ApprovalStatus = approval, AppStatus = appStatus };
        var request = new DeployRequestEntity { Action = action };
        Assert.Equal(expected, In("en-US", () => status.GetLocalizedAppDeploymentStatus(request, Loc)));
        // Without a localizer every case gives the same English, except NotAssigned, which gives
        // null.
        Assert.Equal(appStatus == "NotAssigned" ? null : expected, status.GetLocalizedAppDeploymentStatus(request, null));
    }

    [Theory]
    [InlineData("DeploymentApprovalApproved", false, "Request marked as approved by [Ann](mailto:ann@x.org) - \"ok\"")]
    [InlineData("DeploymentApprovalApproved", true, "Request marked as approved by &lt;a href=\"mailto:ann@x.org\"&gt;Ann&lt;/a&gt; - \"ok\"")]
    [InlineData("PurchaseApprovalPending", false, "There are not enough licenses available! Once your administrator acquires 25 more licenses your app can be deployed to 30 devices. - \"ok\"")]
    public void AppApprovalDetail_PerState(string approval, bool html, string expected)
    {
        // The approver is matched by ApproverId against RowKey, and the comment is appended in
        // quotes after " - ".
        var status = new DeployRequestAppStatusEntity { ApprovalStatus = approval, AppStatus = "Assigned", ApproverId = "u1", ApprovalComments = "ok" };
        var approver = new UserEntity { RowKey = "u1", DisplayName = "Ann", Email = "ann@x.org" };
        // Worked: 25 licenses with 20 used leave 5, so for 30 target devices the purchase-pending
        // text asks for 25 more.
        var app = new AppEntity { LicenseCount = 25, LicenseCountUsed = 20 };
        // html true renders the approver as an HTML-escaped anchor instead of a markdown link.
        Assert.Equal(expected, In("en-US", () => status.GetLocalizedAppApprovalStatus(new DeployRequestEntity(), Loc, app, approver, 30, html)));
        // The null localizer gives identical text, so the shipped English and the built-in English
        // agree.
        Assert.Equal(expected, status.GetLocalizedAppApprovalStatus(new DeployRequestEntity(), null, app, approver, 30, html));
    }

    // Whole days left decide expiring (> 0) or expired; a missing date counts as expired.
    [Theory]
    [InlineData(25.0, "App Certificate for App is expiring in 1 day(s)")]
    [InlineData(23.0, "App Certificate for App is expired")]
    [InlineData(null, "App Certificate for App is expired")]
    public void CredentialAlert_ExpiryThreshold(double? hours, string title)
    {
        // Worked: 25 hours left is one whole day, so the credential is expiring. 23 hours is zero
        // whole days, so it is expired. No end date also counts as expired.
        var end = hours.HasValue ? DateTimeOffset.UtcNow.AddHours(hours.Value) : (DateTimeOffset?)null;
        var application = new Application { Id = "a1", DisplayName = "App", AppId = "id" };
        var alert = In("en-US", () => new KeyCredential { KeyId = Guid.Empty, EndDateTime = end }.BuildAlertEntity(application, Loc));
        // The issue id joins KEYEXP_, the key id and the expiry date; with no date, that part is
        // empty. The source id joins the application id and the key id.
        Assert.Equal((title, $"KEYEXP_{Guid.Empty}_{end:yyyy-MM-dd}", $"a1_{Guid.Empty}"), (alert.Title, alert.IssueId, alert.SourceItemId));
        // A Beta password credential with a null localizer reads "Password" and "days" where the
        // certificate reads "Certificate" and "day(s)".
        var beta = new Beta.PasswordCredential { KeyId = Guid.Empty, EndDateTime = end }.BuildAlertEntity(new Beta.Application { DisplayName = "App" }, null);
        Assert.Equal(title.Replace("Certificate", "Password").Replace("day(s)", "days"), beta.Title);
    }

    // An invalid VPP token is reported as invalid before any expiry; the account type picks the portal.
    [Theory]
    [InlineData(Beta.VppTokenState.Valid, 241.0, Beta.VppTokenAccountType.Business, "App Token T is expiring in 10 day(s)", "VPPEXP_", "https://business.apple.com")]
    [InlineData(Beta.VppTokenState.Valid, -5.0, Beta.VppTokenAccountType.Education, "App Token T is expired", "VPPEXP_", "https://school.apple.com")]
    [InlineData(Beta.VppTokenState.Expired, 241.0, Beta.VppTokenAccountType.Education, "App Token T is Invalid", "VPPINVALID_", "https://school.apple.com")]
    public void VppTokenAlert_PerState(Beta.VppTokenState state, double hours, Beta.VppTokenAccountType? account, string title, string issuePrefix, string portal)
    {
        // Worked: 241 hours is 10 whole days and −5 hours is expired. An Expired state reports
        // Invalid with a VPPINVALID_ issue id, whatever the date.
        var token = new Beta.VppToken { Id = "v1", DisplayName = "T", State = state, VppTokenAccountType = account, ExpirationDateTime = DateTimeOffset.UtcNow.AddHours(hours) };
        var alert = In("en-US", () => token.BuildAlertEntity(Loc));
        // The account type decides which portal the message names.
        Assert.Equal((title, true, true), (alert.Title, alert.IssueId.StartsWith(issuePrefix + "v1_"), alert.Message.Contains(portal)));
        // UpdateAlert on a blank alert with no localizer rebuilds the same message.
        Assert.Equal(alert.Message, In("en-US", () => new AlertEntity().UpdateAlert(null, token)).Message);
    }

    /// <summary>
    /// Next unsent notification per entity: with no acknowledgement sent, the acknowledgement type;
    /// with an acknowledgement sent, completion; with both sent, none. App statuses need delegated
    /// approval before approval, and UserEntity has no notification type.
    /// </summary>
    public static TheoryData<BaseTableEntity, string?> NotificationCases => new()
    {
        { new DeployRequestEntity(), "DeploymentAcknowledgement" },
        { new DeployRequestEntity { AcknowledgementNotificationId = "a" }, "DeploymentCompletion" },
        { new DeployRequestEntity { AcknowledgementNotificationId = "a", CompletionNotificationId = "c" }, null },
        { new DeployRequestAppStatusEntity(), "DelegatedDeploymentApproval" },
        { new DeployRequestAppStatusEntity { DelegatedApprovalNotificationId = "d" }, "DeploymentApproval" },
        { new PurchaseRequestEntity { AcknowledgementNotificationId = "a" }, "PurchaseCompletion" },
        { new PurchaseRequestAppStatusEntity { DelegatedApprovalNotificationId = "d" }, "PurchaseApproval" },
        { new UserEntity(), null },
    };

    /// <summary>
    /// BuildNewNotificationEntity still returns an entity when nothing is left, with a null type.
    /// </summary>
    [Theory]
    [MemberData(nameof(NotificationCases))]
    public void Notification_NextUnsentType(BaseTableEntity entity, string? type) => Assert.Equal(type, entity.BuildNewNotificationEntity().NotificationType);

    public static TheoryData<MessageResponseBody, MessageType, string> Bodies => new()
    {
        { new DeploymentApprovalResponseBody { AppRowKey = "k", Action = MessageButtonAction.Approve }, MessageType.DeploymentApproval, "appRowKey" },
    };

    // Both serializers write the card response's type and its own fields.
    [Theory]
    [MemberData(nameof(Bodies))]
    public void CardResponseBody_BothSerializersWriteTypeAndFields(MessageResponseBody body, MessageType type, string field)
    {
        // Both serializers' output is parsed with System.Text.Json, so the same checks apply to
        // each.
        foreach (var json in new[] { body.ToSystemJson(), body.ToNewtonsoftJson() })
        {
            var root = JsonDocument.Parse(json).RootElement;
            // The enum is written as its integer. The action is compared case-insensitively, so
            // casing differences between the serializers do not matter.
            Assert.Equal(((int)type, "k", body.Action.ToString().ToLowerInvariant()), (root.GetProperty("responseType").GetInt32(), root.GetProperty(field).GetString(), root.GetProperty("action").GetString()!.ToLowerInvariant()));
        }
    }

    // the repositories' own key rules: a new GUID row key each time; the partition is the id's part before ':'.
    [Fact]
    public void Repositories_RowKeysAndPartitionsFromIds()
    {
        // The constructor argument is null; key generation and partition resolution run without
        // it.
        var locations = new LocationRepository(null!);
        var location = new LocationEntity("ab1", "North");
        Assert.True(Guid.TryParse(locations.GenerateRowKey(location), out _));
        // Two calls on the same entity differ, so the row key is a fresh GUID rather than derived
        // from the entity.
        Assert.NotEqual(locations.GenerateRowKey(location), locations.GenerateRowKey(location));
        // Worked: "a:b:c" gives "a", an id without ':' is its own partition, and the empty id
        // stays empty.
        Assert.Equal(["a", "solo", ""], new[] { "a:b:c", "solo", "" }.Select(new AppTokenRepository(null!).ResolvePartitionKey));
    }

    /// <summary>
    /// Fallback order: billing email, then deployment approver, then procurement approver, then the
    /// organization's technical notification mail.
    /// </summary>
    [Theory]
    [InlineData("bill@x.org", "dep@x.org", "buy@x.org", "bill@x.org")]
    [InlineData(null, "dep@x.org", "buy@x.org", "dep@x.org")]
    [InlineData(null, null, "buy@x.org", "buy@x.org")]
    [InlineData(null, null, null, "tech@x.org")]
    public void ActivationContactEmail_FallbackOrder(string? billing, string? deployment, string? procurement, string expected)
    {
        var configuration = new ConfigurationEntity { BillingNotificationEmail = billing, DeploymentApproverEmail = deployment, ProcurementApproverEmail = procurement };
        var org = new Organization { Id = "t", TechnicalNotificationMails = ["tech@x.org"] };
        Assert.Equal(expected, configuration.BuildActivationRequestForDorneNo(org, [], [], [], [], [], []).ContactDetails.EmailAddress);
        // The legacy builder keeps the same fallback order.
        Assert.Equal(expected, configuration.BuildActivationRequestForDorneNoLegacy(org, 0, 0, 0, 0).ContactDetails.EmailAddress);
    }
}
