// Stand-in replacement for the Microsoft Graph beta SDK (not served by any registry): the beta
// models, with the members the callers use (JSON handling in BetaParsable.cs).
using System.Runtime.Serialization;

namespace Microsoft.Graph.Beta.Models;

#region Directory
/// <summary>
/// Each model here declares only a few of the SDK model's members. Any other member in a response
/// is not given a typed property and goes to AdditionalData instead.
/// </summary>
public class DirectoryObject : Entity;

public class User : DirectoryObject;

public class Device : DirectoryObject
{
    public string? DeviceId { get; set; }

    public OnPremisesExtensionAttributes? ExtensionAttributes { get; set; }
}

public class OnPremisesExtensionAttributes : BetaModel
{
    public string? ExtensionAttribute1 { get; set; }
    public string? ExtensionAttribute2 { get; set; }
    public string? ExtensionAttribute3 { get; set; }
    public string? ExtensionAttribute4 { get; set; }
    public string? ExtensionAttribute5 { get; set; }
    public string? ExtensionAttribute6 { get; set; }
    public string? ExtensionAttribute7 { get; set; }
    public string? ExtensionAttribute8 { get; set; }
    public string? ExtensionAttribute9 { get; set; }
    public string? ExtensionAttribute10 { get; set; }
    public string? ExtensionAttribute11 { get; set; }
    public string? ExtensionAttribute12 { get; set; }
    public string? ExtensionAttribute13 { get; set; }
    public string? ExtensionAttribute14 { get; set; }
    public string? ExtensionAttribute15 { get; set; }
}

public class Group : DirectoryObject
{
    public string? Description { get; set; }
    public string? DisplayName { get; set; }
    public List<string>? GroupTypes { get; set; }
    public bool? MailEnabled { get; set; }
    public string? MailNickname { get; set; }
    public string? MembershipRule { get; set; }
    public string? MembershipRuleProcessingState { get; set; }
    public bool? SecurityEnabled { get; set; }
}

public class Application : DirectoryObject
{
    public string? AppId { get; set; }
    public string? DisplayName { get; set; }
}

public class KeyCredential : BetaModel
{
    public string? DisplayName { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    public Guid? KeyId { get; set; }
}

public class PasswordCredential : BetaModel
{
    public string? DisplayName { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    public Guid? KeyId { get; set; }
}

public class ServicePrincipal : DirectoryObject
{
    public List<AppRole>? AppRoles { get; set; }
}

public class AppRole : BetaModel
{
    public Guid? Id { get; set; }
    public string? Value { get; set; }
}

public class AppRoleAssignment : DirectoryObject
{
    public Guid? AppRoleId { get; set; }
    public Guid? PrincipalId { get; set; }
    public Guid? ResourceId { get; set; }
}

public class ServiceHealthIssue : Entity
{
    public DateTimeOffset? EndDateTime { get; set; }
    public string? Feature { get; set; }
    public string? ImpactDescription { get; set; }
    public bool? IsResolved { get; set; }
    public DateTimeOffset? LastModifiedDateTime { get; set; }
    public string? Service { get; set; }
    public DateTimeOffset? StartDateTime { get; set; }
    public string? Title { get; set; }
}
#endregion

#region Intune devices and enrollment
public class ManagedDevice : Entity
{
    public string? DeviceName { get; set; }
    public string? ManagedDeviceName { get; set; }
    public List<string>? RoleScopeTagIds { get; set; }
    public string? SerialNumber { get; set; }
}

public class ApplePushNotificationCertificate : Entity
{
    public string? CertificateSerialNumber { get; set; }
    public DateTimeOffset? ExpirationDateTime { get; set; }
}

public class DepOnboardingSetting : Entity
{
    public string? AppleIdentifier { get; set; }
    public DateTimeOffset? TokenExpirationDateTime { get; set; }
    public string? TokenName { get; set; }
    public DepTokenType? TokenType { get; set; }
}

public enum DepTokenType
{
    [EnumMember(Value = "none")] None,
    [EnumMember(Value = "dep")] Dep,
    [EnumMember(Value = "appleSchoolManager")] AppleSchoolManager,
}

public class ImportedAppleDeviceIdentity : Entity;

public class EnrollmentProfile : Entity
{
    public string? DisplayName { get; set; }

    public string? Description { get; set; }
}

public class DepIOSEnrollmentProfile : EnrollmentProfile;
#endregion

#region Apps and VPP
public class MobileApp : Entity
{
    public string? DisplayName { get; set; }

    public string? Publisher { get; set; }
}

public class IosVppApp : MobileApp
{
    public string? AppStoreUrl { get; set; }

    public string? BundleId { get; set; }

    public int? TotalLicenseCount { get; set; }

    public int? UsedLicenseCount { get; set; }

    public string? VppTokenId { get; set; }
}

public class MacOsVppApp : MobileApp
{
    public string? AppStoreUrl { get; set; }

    public string? BundleId { get; set; }

    public int? TotalLicenseCount { get; set; }

    public int? UsedLicenseCount { get; set; }

    public string? VppTokenId { get; set; }
}

public class MobileAppAssignment : Entity
{
    public InstallIntent? Intent { get; set; }
    public MobileAppAssignmentSettings? Settings { get; set; }
    public DeviceAndAppManagementAssignmentSource? Source { get; set; }
    public DeviceAndAppManagementAssignmentTarget? Target { get; set; }
}

public enum InstallIntent
{
    [EnumMember(Value = "available")] Available,
    [EnumMember(Value = "required")] Required,
    [EnumMember(Value = "uninstall")] Uninstall,
    [EnumMember(Value = "availableWithoutEnrollment")] AvailableWithoutEnrollment,
}

public enum DeviceAndAppManagementAssignmentSource
{
    [EnumMember(Value = "direct")] Direct,
    [EnumMember(Value = "policySets")] PolicySets,
}

public class DeviceAndAppManagementAssignmentTarget : BetaModel;

public class GroupAssignmentTarget : DeviceAndAppManagementAssignmentTarget
{
    public string? GroupId { get; set; }
}

public class MobileAppAssignmentSettings : BetaModel;

public class IosVppAppAssignmentSettings : MobileAppAssignmentSettings
{
    public bool? UninstallOnDeviceRemoval { get; set; }
    public bool? UseDeviceLicensing { get; set; }
}

public class MacOsVppAppAssignmentSettings : MobileAppAssignmentSettings
{
    public bool? UninstallOnDeviceRemoval { get; set; }
    public bool? UseDeviceLicensing { get; set; }
}

/// <summary>
/// This class declares no members, so Win32 assignment settings from a response stay only in
/// AdditionalData, unlike the SDK class with its typed settings.
/// </summary>
public class Win32LobAppAssignmentSettings : MobileAppAssignmentSettings;

public class VppToken : Entity
{
    public string? AppleId { get; set; }
    public string? DisplayName { get; set; }
    public DateTimeOffset? ExpirationDateTime { get; set; }
    public string? LocationName { get; set; }
    public VppTokenState? State { get; set; }
    public VppTokenAccountType? VppTokenAccountType { get; set; }
}

public enum VppTokenState
{
    [EnumMember(Value = "unknown")] Unknown,
    [EnumMember(Value = "valid")] Valid,
    [EnumMember(Value = "expired")] Expired,
    [EnumMember(Value = "invalid")] Invalid,
    [EnumMember(Value = "assignedToExternalMDM")] AssignedToExternalMDM,
    [EnumMember(Value = "duplicateLocationId")] DuplicateLocationId,
}

public enum VppTokenAccountType
{
    [EnumMember(Value = "business")] Business,
    [EnumMember(Value = "education")] Education,
}
#endregion

#region Intune role-based access
public class RoleDefinition : Entity
{
    public string? DisplayName { get; set; }
}

public class RoleAssignment : Entity
{
    public string? Description { get; set; }
    public string? DisplayName { get; set; }
    public RoleAssignmentScopeType? ScopeType { get; set; }
}

public class DeviceAndAppManagementRoleAssignment : RoleAssignment
{
    public List<string>? Members { get; set; }
    public List<RoleScopeTag>? RoleScopeTags { get; set; }
}

public enum RoleAssignmentScopeType
{
    [EnumMember(Value = "resourceScope")] ResourceScope,
    [EnumMember(Value = "allDevices")] AllDevices,
    [EnumMember(Value = "allLicensedUsers")] AllLicensedUsers,
    [EnumMember(Value = "allDevicesAndLicensedUsers")] AllDevicesAndLicensedUsers,
}

public class RoleScopeTag : Entity
{
    public string? DisplayName { get; set; }
}
#endregion

#region Collection pages
public class AppRoleAssignmentCollectionResponse : BetaCollectionResponse<AppRoleAssignment>;
public class DepOnboardingSettingCollectionResponse : BetaCollectionResponse<DepOnboardingSetting>;
public class DeviceAndAppManagementRoleAssignmentCollectionResponse : BetaCollectionResponse<DeviceAndAppManagementRoleAssignment>;
public class DeviceCollectionResponse : BetaCollectionResponse<Device>;
public class EnrollmentProfileCollectionResponse : BetaCollectionResponse<EnrollmentProfile>;
public class GroupCollectionResponse : BetaCollectionResponse<Group>;
public class ImportedAppleDeviceIdentityCollectionResponse : BetaCollectionResponse<ImportedAppleDeviceIdentity>;
public class ManagedDeviceCollectionResponse : BetaCollectionResponse<ManagedDevice>;
public class MobileAppAssignmentCollectionResponse : BetaCollectionResponse<MobileAppAssignment>;
public class MobileAppCollectionResponse : BetaCollectionResponse<MobileApp>;
public class RoleAssignmentCollectionResponse : BetaCollectionResponse<RoleAssignment>;
public class RoleDefinitionCollectionResponse : BetaCollectionResponse<RoleDefinition>;
public class RoleScopeTagCollectionResponse : BetaCollectionResponse<RoleScopeTag>;
public class ServicePrincipalCollectionResponse : BetaCollectionResponse<ServicePrincipal>;
public class VppTokenCollectionResponse : BetaCollectionResponse<VppToken>;
#endregion
