/*
 * Holds the shared string values used across the program: grade labels, group owner and type
 * names, device usage roles, device-group membership rule expressions, and status strings for
 * approval, device, deployment and purchase stages. Each value is a plain string, so code compares
 * or stores it directly; comparisons see the exact value, not the member name.
 * PurchaseRequestEntity starts its Status at the same text as PURCHASE_STATUS_SUBMITTED.
 */
namespace DorneNo.Common;
// ReSharper disable once InconsistentNaming

public static class DeviceGroupGradeType
{
    public const string Kindergarten = "Kindergarten";
    /// <summary>
    /// The values EarlyYears, MiddleYears and SeniorYears are singular ("Early Year"), unlike the
    /// member names, so any match must use these exact values.
    /// </summary>
    public const string EarlyYears = "Early Year";
    public const string MiddleYears = "Middle Year";
    public const string SeniorYears = "Senior Year";
    public const string Makerspace = "Makerspace";
    /// <summary>
    /// Numbered grades include a space, as in "Grade 1".
    /// </summary>
    public const string Grade1 = "Grade 1";
    public const string Grade2 = "Grade 2";
    public const string Grade3 = "Grade 3";
    public const string Grade4 = "Grade 4";
    public const string Grade5 = "Grade 5";
    public const string Grade6 = "Grade 6";
    public const string Grade7 = "Grade 7";
    public const string Grade8 = "Grade 8";
    public const string Grade9 = "Grade 9";
    public const string Grade10 = "Grade 10";
    public const string Grade11 = "Grade 11";
    public const string Grade12 = "Grade 12";
}

// ReSharper disable once InconsistentNaming
public static class DeviceGroupOwnerType
{
    /// <summary>
    /// Three owner kinds for a device group.
    /// </summary>
    public const string User = "User";
    public const string Admin = "Admin";
    public const string Location = "Location";
}
// ReSharper disable once InconsistentNaming

public static class DeviceGroupType
{
    public const string Personal = "Personal";
    public const string Cart = "Cart";
    public const string Classroom = "Classroom";
    public const string AutoPilot = "AutoPilot";
    /// <summary>
    /// The value is "Ios", which differs in case from StringConstants.IOS_PLATFORM ("iOS"), so a
    /// case-sensitive comparison between the two does not match.
    /// </summary>
    public const string Ios = "Ios";
    public const string Mac = "Mac";
    public const string Android = "Android";
    public const string FieldTech = "FieldTech";
    public const string SelfService = "SelfService";
    public const string Grade = "Grade";
}

// ReSharper disable once InconsistentNaming
public static class DeviceUsageType
{
    public const string AdminStaff = "AdminStaff";
    public const string Teacher = "Teacher";
    public const string Student = "Student";
}

public static class StringConstants
{
    /// <summary>
    /// Dynamic membership rule strings that filter on device.* properties with -eq, -or, -and,
    /// -contains and -startsWith; the embedded quotes are escaped so each constant is one complete
    /// rule.
    /// </summary>
    public const string DG_ALL_IOS_DEVICES = "((device.deviceOSType -eq \"iOS\") -or (device.deviceOSType -eq \"iPad\") -or (device.deviceOSType -eq \"iPod\") -or (device.deviceOSType -eq \"iPhone\"))";
    public const string DG_ALL_MAC_DEVICES = "((device.deviceOSType -eq \"macOS\") -or (device.deviceOSType -eq \"OS X\") -or (device.deviceOSType -eq \"MacMDM\"))";
    /// <summary>
    /// Windows 10 is matched by an OS version containing "10.0"; the CORP variant adds a check that
    /// deviceOwnership is "Company".
    /// </summary>
    public const string DG_ALL_WIN10_DEVICES = "((device.deviceOSType -eq \"Windows\") -and (device.deviceOSVersion -contains \"10.0\"))";
    public const string DG_ALL_WIN10_CORP_DEVICES = "((device.deviceOSType -eq \"Windows\") -and (device.deviceOSVersion -contains \"10.0\") -and (device.deviceOwnership -eq \"Company\"))";
    /// <summary>
    /// AutoPilot devices are found by a "[ZTDId]" entry in devicePhysicalIDs rather than by OS
    /// type.
    /// </summary>
    public const string DG_ALL_WIN10_AP_DEVICES = "(device.devicePhysicalIDs -any _ -contains \"[ZTDId]\")";
    /// <summary>
    /// This uses -startsWith, so it also matches "AndroidEnterprise", which the next rule selects
    /// alone with -equals.
    /// </summary>
    public const string DG_ALL_ANDROID_DEVICES = "(device.deviceOSType -startsWith \"Android\")";
    public const string DG_ALL_ANDROID_ENT_DEVICES = "(device.deviceOSType -equals \"AndroidEnterprise\")";

    /// <summary>
    /// Approval statuses come as Pending, Approved and Rejected for purchase and for deployment,
    /// each with a separate delegated set.
    /// </summary>
    public const string APP_STATUS_PURCHASE_APPROVAL_PENDING = "PurchaseApprovalPending";
    public const string APP_STATUS_PURCHASE_APPROVAL_APPROVED = "PurchaseApprovalApproved";
    public const string APP_STATUS_PURCHASE_APPROVAL_REJECTED = "PurchaseApprovalRejected";

    public const string APP_STATUS_PURCHASE_DELEGATED_APPROVAL_PENDING = "PurchaseDelegatedApprovalPending";
    public const string APP_STATUS_PURCHASE_DELEGATED_APPROVAL_APPROVED = "PurchaseDelegatedApprovalApproved";
    public const string APP_STATUS_PURCHASE_DELEGATED_APPROVAL_REJECTED = "PurchaseDelegatedApprovalRejected";

    public const string APP_STATUS_DEPLOYMENT_APPROVAL_PENDING = "DeploymentApprovalPending";
    public const string APP_STATUS_DEPLOYMENT_APPROVAL_APPROVED = "DeploymentApprovalApproved";
    // ReSharper disable once IdentifierTypo
    public const string APP_STATUS_DEPLOYMENT_APPROVAL_REJECTED = "DeploymentApprovalRejected";

    public const string APP_STATUS_DEPLOYMENT_DELEGATED_APPROVAL_PENDING = "DeploymentDelegatedApprovalPending";
    public const string APP_STATUS_DEPLOYMENT_DELEGATED_APPROVAL_APPROVED = "DeploymentDelegatedApprovalApproved";
    public const string APP_STATUS_DEPLOYMENT_DELEGATED_APPROVAL_REJECTED = "DeploymentDelegatedApprovalRejected";

    /// <summary>
    /// A single status, with no pending or rejected counterpart.
    /// </summary>
    public const string APP_STATUS_DEPLOYMENT_APPROVAL_NOT_REQUIRED = "DeploymentApprovalNotRequired";

    /// <summary>
    /// Result values for assignment and purchase outcomes, without the stage prefixes used above.
    /// </summary>
    public const string APP_STATUS_RESULT_ASSIGNED = "Assigned";
    public const string APP_STATUS_RESULT_PENDING = "Pending";
    public const string APP_STATUS_RESULT_NOT_ASSIGNED = "NotAssigned";

    public const string APP_STATUS_RESULT_PURCHASED = "Purchased";
    public const string APP_STATUS_RESULT_NOT_PURCHASED = "NotPurchased";
    public const string APP_STATUS_RESULT_WILL_PURCHASE = "WillPurchase";
    public const string APP_STATUS_RESULT_WILL_NOT_PURCHASE = "WillNotPurchase";


    /// <summary>
    /// Per-device deployment states.
    /// </summary>
    public const string DEVICE_STATUS_UNAVAILABLE = "DeviceUnavailable";
    public const string DEVICE_STATUS_DEPLOYMENT_PENDING = "DeviceDeploymentPending";
    public const string DEVICE_STATUS_DEPLOYMENT_COMPLETED = "DeviceDeploymentCompleted";

    public const string DEPLOYMENT_STATUS_SUBMITTED = "DeploymentSubmitted";
    public const string DEPLOYMENT_STATUS_IN_PROGRESS = "DeploymentInProgress";
    public const string DEPLOYMENT_STATUS_COMPLETED = "DeploymentCompleted";
    public const string DEPLOYMENT_STATUS_COMPLETED_WITH_EXCEPTIONS = "DeploymentCompletedWithExceptions";

    /// <summary>
    /// Legacy statuses are spaced words and differ from the prefixed DEPLOYMENT_STATUS_ values;
    /// "Completed" is not equal to "DeploymentCompleted", so a check against one set does not match
    /// the other.
    /// </summary>
    public const string LEGACY_DEPLOYMENT_STATUS_BEING_PROCESSED = "Being Processed";
    public const string LEGACY_DEPLOYMENT_STATUS_IN_PROGRESS = "In Progress";
    public const string LEGACY_DEPLOYMENT_STATUS_PARTIALLY_COMPLETED = "Partially Completed";
    public const string LEGACY_DEPLOYMENT_STATUS_COMPLETED = "Completed";
    public const string LEGACY_DEPLOYMENT_STATUS_SUBMITTED = "Submitted";

    /// <summary>
    /// PURCHASE_STATUS_SUBMITTED has the same text as the default Status of PurchaseRequestEntity.
    /// </summary>
    public const string PURCHASE_STATUS_SUBMITTED = "PurchaseRequestSubmitted";
    public const string PURCHASE_STATUS_IN_PROGRESS = "PurchaseRequestInProgress";
    public const string PURCHASE_STATUS_COMPLETED = "PurchaseRequestCompleted";
    public const string PURCHASE_STATUS_COMPLETED_WITH_EXCEPTIONS = "PurchaseRequestCompletedWithExceptions";


    /// <summary>
    /// MAC_PLATFORM has the same text as DeviceGroupType.Mac, but IOS_PLATFORM differs in case from
    /// DeviceGroupType.Ios.
    /// </summary>
    public const string ANDROID_ENT_PLATFORM = "AndroidEnt";
    public const string MAC_PLATFORM = "Mac";
    public const string IOS_PLATFORM = "iOS";
    public const string WINDOWS_PLATFORM = "Windows";

}
