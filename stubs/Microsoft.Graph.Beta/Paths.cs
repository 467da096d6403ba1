// Stand-in replacement for the Microsoft Graph beta SDK (not served by any registry): the beta
// paths the callers use, each one a generic request builder (see RequestBuilders.cs) on its URL.
using Microsoft.Graph.Beta.DeviceAppManagement.MobileApps;
using Microsoft.Graph.Beta.DeviceAppManagement.MobileApps.Item;
using Microsoft.Graph.Beta.DeviceAppManagement.VppTokens;
using Microsoft.Graph.Beta.DeviceManagement.DepOnboardingSettings;
using Microsoft.Graph.Beta.DeviceManagement.DepOnboardingSettings.Item;
using Microsoft.Graph.Beta.DeviceManagement.ManagedDevices;
using Microsoft.Graph.Beta.DeviceManagement.ManagedDevices.Item;
using Microsoft.Graph.Beta.DeviceManagement.ManagedDevices.Item.SetDeviceName;
using Microsoft.Graph.Beta.DeviceManagement.RoleAssignments;
using Microsoft.Graph.Beta.DeviceManagement.RoleAssignments.Item;
using Microsoft.Graph.Beta.DeviceManagement.RoleDefinitions;
using Microsoft.Graph.Beta.DeviceManagement.RoleDefinitions.Item;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags.GetRoleScopeTagsById;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags.Item;
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.ServicePrincipals.Item;
using Microsoft.Kiota.Abstractions;

namespace Microsoft.Graph.Beta.DeviceAppManagement
{
    /// <summary>/deviceAppManagement</summary>
    public class DeviceAppManagementRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaRequestBuilder(a, p, path)
    {
        /// <summary>
        /// Only mobileApps and vppTokens are reachable from /deviceAppManagement here; the SDK
        /// builder has many more segments, such as managed app policies.
        /// </summary>
        public MobileAppsRequestBuilder MobileApps => Child<MobileAppsRequestBuilder>("mobileApps");

        public VppTokensRequestBuilder VppTokens => Child<VppTokensRequestBuilder>("vppTokens");
    }
}

namespace Microsoft.Graph.Beta.DeviceAppManagement.MobileApps
{
    /// <summary>/deviceAppManagement/mobileApps</summary>
    public class MobileAppsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<MobileAppCollectionResponse, MobileApp, MobileAppItemRequestBuilder>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceAppManagement.MobileApps.Item
{
    /// <summary>/deviceAppManagement/mobileApps/{id}</summary>
    public class MobileAppItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaItemRequestBuilder<MobileApp>(a, p, path)
    {
        public BetaCollectionRequestBuilder<MobileAppAssignmentCollectionResponse, MobileAppAssignment, BetaItemRequestBuilder<MobileAppAssignment>> Assignments =>
            Child<BetaCollectionRequestBuilder<MobileAppAssignmentCollectionResponse, MobileAppAssignment, BetaItemRequestBuilder<MobileAppAssignment>>>("assignments");
    }
}

namespace Microsoft.Graph.Beta.DeviceAppManagement.VppTokens
{
    /// <summary>/deviceAppManagement/vppTokens</summary>
    public class VppTokensRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<VppTokenCollectionResponse, VppToken, BetaItemRequestBuilder<VppToken>>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceManagement
{
    /// <summary>/deviceManagement</summary>
    public class DeviceManagementRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaRequestBuilder(a, p, path)
    {
        /// <summary>
        /// Five of the many /deviceManagement segments are declared. Others, such as
        /// deviceConfigurations or deviceCompliancePolicies, exist only on the SDK builder.
        /// </summary>
        public DepOnboardingSettingsRequestBuilder DepOnboardingSettings => Child<DepOnboardingSettingsRequestBuilder>("depOnboardingSettings");

        public ManagedDevicesRequestBuilder ManagedDevices => Child<ManagedDevicesRequestBuilder>("managedDevices");

        public RoleAssignmentsRequestBuilder RoleAssignments => Child<RoleAssignmentsRequestBuilder>("roleAssignments");

        public RoleDefinitionsRequestBuilder RoleDefinitions => Child<RoleDefinitionsRequestBuilder>("roleDefinitions");

        public RoleScopeTagsRequestBuilder RoleScopeTags => Child<RoleScopeTagsRequestBuilder>("roleScopeTags");
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.DepOnboardingSettings
{
    /// <summary>/deviceManagement/depOnboardingSettings</summary>
    public class DepOnboardingSettingsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<DepOnboardingSettingCollectionResponse, DepOnboardingSetting, DepOnboardingSettingItemRequestBuilder>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceManagement.DepOnboardingSettings.Item
{
    /// <summary>/deviceManagement/depOnboardingSettings/{id}</summary>
    public class DepOnboardingSettingItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaItemRequestBuilder<DepOnboardingSetting>(a, p, path)
    {
        /// <summary>
        /// Only these two children are declared. The SDK's onboarding-setting item builder also
        /// offers actions such as syncWithAppleDeviceEnrollmentProgram and uploadDepToken.
        /// </summary>
        public BetaCollectionRequestBuilder<EnrollmentProfileCollectionResponse, EnrollmentProfile, BetaItemRequestBuilder<EnrollmentProfile>> EnrollmentProfiles =>
            Child<BetaCollectionRequestBuilder<EnrollmentProfileCollectionResponse, EnrollmentProfile, BetaItemRequestBuilder<EnrollmentProfile>>>("enrollmentProfiles");

        public BetaCollectionRequestBuilder<ImportedAppleDeviceIdentityCollectionResponse, ImportedAppleDeviceIdentity, BetaItemRequestBuilder<ImportedAppleDeviceIdentity>> ImportedAppleDeviceIdentities =>
            Child<BetaCollectionRequestBuilder<ImportedAppleDeviceIdentityCollectionResponse, ImportedAppleDeviceIdentity, BetaItemRequestBuilder<ImportedAppleDeviceIdentity>>>("importedAppleDeviceIdentities");
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.ManagedDevices
{
    /// <summary>/deviceManagement/managedDevices</summary>
    public class ManagedDevicesRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<ManagedDeviceCollectionResponse, ManagedDevice, ManagedDeviceItemRequestBuilder>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceManagement.ManagedDevices.Item
{
    /// <summary>/deviceManagement/managedDevices/{id}</summary>
    public class ManagedDeviceItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaItemRequestBuilder<ManagedDevice>(a, p, path)
    {
        /// <summary>
        /// setDeviceName and syncDevice are the only managed-device actions here, while the SDK
        /// item builder also has actions such as retire, wipe and remoteLock.
        /// </summary>
        public BetaActionRequestBuilder<SetDeviceNamePostRequestBody> SetDeviceName => Child<BetaActionRequestBuilder<SetDeviceNamePostRequestBody>>("setDeviceName");

        public BetaActionRequestBuilder SyncDevice => Child<BetaActionRequestBuilder>("syncDevice");
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.ManagedDevices.Item.SetDeviceName
{
    /// <summary>The body of POST .../managedDevices/{id}/setDeviceName.</summary>
    public class SetDeviceNamePostRequestBody : BetaParsable
    {
        public string? DeviceName { get; set; }
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleAssignments
{
    /// <summary>/deviceManagement/roleAssignments</summary>
    public class RoleAssignmentsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<DeviceAndAppManagementRoleAssignmentCollectionResponse, DeviceAndAppManagementRoleAssignment, DeviceAndAppManagementRoleAssignmentItemRequestBuilder>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleAssignments.Item
{
    /// <summary>/deviceManagement/roleAssignments/{id}</summary>
    public class DeviceAndAppManagementRoleAssignmentItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaItemRequestBuilder<DeviceAndAppManagementRoleAssignment>(a, p, path)
    {
        public BetaCollectionRequestBuilder<RoleScopeTagCollectionResponse, RoleScopeTag, BetaItemRequestBuilder<RoleScopeTag>> RoleScopeTags =>
            Child<BetaCollectionRequestBuilder<RoleScopeTagCollectionResponse, RoleScopeTag, BetaItemRequestBuilder<RoleScopeTag>>>("roleScopeTags");
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleDefinitions
{
    /// <summary>/deviceManagement/roleDefinitions</summary>
    public class RoleDefinitionsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<RoleDefinitionCollectionResponse, RoleDefinition, RoleDefinitionItemRequestBuilder>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleDefinitions.Item
{
    /// <summary>/deviceManagement/roleDefinitions/{id}</summary>
    public class RoleDefinitionItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaItemRequestBuilder<RoleDefinition>(a, p, path)
    {
        public BetaCollectionRequestBuilder<RoleAssignmentCollectionResponse, RoleAssignment, BetaItemRequestBuilder<RoleAssignment>> RoleAssignments =>
            Child<BetaCollectionRequestBuilder<RoleAssignmentCollectionResponse, RoleAssignment, BetaItemRequestBuilder<RoleAssignment>>>("roleAssignments");
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags
{
    /// <summary>/deviceManagement/roleScopeTags</summary>
    public class RoleScopeTagsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<RoleScopeTagCollectionResponse, RoleScopeTag, RoleScopeTagItemRequestBuilder>(a, p, path)
    {
        public GetRoleScopeTagsByIdRequestBuilder GetRoleScopeTagsById => Child<GetRoleScopeTagsByIdRequestBuilder>("getRoleScopeTagsById");
    }
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags.Item
{
    /// <summary>/deviceManagement/roleScopeTags/{id}</summary>
    public class RoleScopeTagItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaItemRequestBuilder<RoleScopeTag>(a, p, path);
}

namespace Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags.GetRoleScopeTagsById
{
    /// <summary>POST /deviceManagement/roleScopeTags/getRoleScopeTagsById: the scope tags with the ids given.</summary>
    public class GetRoleScopeTagsByIdRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaRequestBuilder(a, p, path)
    {
        public Task<GetRoleScopeTagsByIdPostResponse?> PostAsGetRoleScopeTagsByIdPostResponseAsync(GetRoleScopeTagsByIdPostRequestBody body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
            SendAsync<GetRoleScopeTagsByIdPostResponse>(ToPostRequestInformation(body, requestConfiguration), cancellationToken);

        public RequestInformation ToPostRequestInformation(GetRoleScopeTagsByIdPostRequestBody body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
            ToRequestInformation(Method.POST, body ?? throw new ArgumentNullException(nameof(body)), requestConfiguration);
    }

    public class GetRoleScopeTagsByIdPostRequestBody : BetaParsable
    {
        public List<string>? RoleScopeTagIds { get; set; }
    }

    public class GetRoleScopeTagsByIdPostResponse : BetaCollectionResponse<RoleScopeTag>;
}

namespace Microsoft.Graph.Beta.Devices
{
    /// <summary>/devices</summary>
    public class DevicesRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<DeviceCollectionResponse, Device, BetaItemRequestBuilder<Device>>(a, p, path);
}

namespace Microsoft.Graph.Beta.Groups
{
    /// <summary>/groups</summary>
    public class GroupsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<GroupCollectionResponse, Group, BetaItemRequestBuilder<Group>>(a, p, path);
}

namespace Microsoft.Graph.Beta.Groups.Item.CheckMemberObjects
{
    /// <summary>The answer of POST /groups/{id}/checkMemberObjects: the ids the object is a member of.</summary>
    public class CheckMemberObjectsPostResponse : BetaCollectionResponse<string>;
}

namespace Microsoft.Graph.Beta.ServicePrincipals
{
    /// <summary>/servicePrincipals</summary>
    public class ServicePrincipalsRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path)
        : BetaCollectionRequestBuilder<ServicePrincipalCollectionResponse, ServicePrincipal, ServicePrincipalItemRequestBuilder>(a, p, path);
}

namespace Microsoft.Graph.Beta.ServicePrincipals.Item
{
    /// <summary>/servicePrincipals/{id}</summary>
    public class ServicePrincipalItemRequestBuilder(IRequestAdapter a, Dictionary<string, object> p, string path) : BetaItemRequestBuilder<ServicePrincipal>(a, p, path)
    {
        public BetaCollectionRequestBuilder<AppRoleAssignmentCollectionResponse, AppRoleAssignment, BetaItemRequestBuilder<AppRoleAssignment>> AppRoleAssignments =>
            Child<BetaCollectionRequestBuilder<AppRoleAssignmentCollectionResponse, AppRoleAssignment, BetaItemRequestBuilder<AppRoleAssignment>>>("appRoleAssignments");
    }
}
