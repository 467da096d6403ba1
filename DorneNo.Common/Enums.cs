/*
 * Shared enumerations and string sets for app assignment intents, group types, resubmission
 * targets, message and notification kinds, button actions and card formats. MessageButtonAction
 * has converters for both System.Text.Json and Newtonsoft.Json, so each serializer writes it as a
 * name rather than a number.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneNo.Common;

public static class AppAssignmentIntents
{
    /// <summary>
    /// Lower-camel-case intent strings, such as "availableWithoutEnrollment".
    /// </summary>
    public const string Required = "required";
    public const string Uninstall = "uninstall";
    public const string Available = "available";
    public const string AvailableWithoutEnrollment = "availableWithoutEnrollment";
}

// ReSharper disable once InconsistentNaming

public enum LocationGroupType
{

    AutoPilot,
    Ios,
    Mac,
    SelfService,
    FieldTech,
    /// <summary>
    /// This set has members, such as Card and Store, that DeviceGroupType lacks.
    /// </summary>
    Card,
    Store
}

public enum ResubmitRequestType
{
    DeploymentRequest,
    PurchaseRequest
}
// ReSharper disable once InconsistentNaming

public enum MessageType
{
    DeploymentDetails,
    DeploymentApproval,
    PurchaseDetails,
    PurchaseApproval,
    DuplicateDeviceReport,
    AdminAlert
}

public enum NotificationType
{
    DeploymentAcknowledgement,
    PurchaseAcknowledgement,
    DeploymentCompletion,
    PurchaseCompletion,
    DelegatedDeploymentApproval,
    DelegatedPurchaseApproval,
    DeploymentApproval,
    PurchaseApproval,
    Alert
}


/// <summary>
/// The true argument turns on camel casing for Newtonsoft, which writes "approve", while
/// System.Text.Json's converter keeps "Approve" by default.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), true)]
public enum MessageButtonAction
{
    /// <summary>
    /// Explicit numbers fix each action's integer value, from 0 to 3.
    /// </summary>
    Approve = 0,
    Deny = 1,
    Refresh = 2,
    Ignore = 3,
}
// Message card Format: Adaptive Card, Connector card or non-card format for email
public enum MessageCardType
{
    AdaptiveCard,
    ConnectorCard,
    Html
}

// Shared button constants between backend code and client-side code

[Obsolete("Use MessageButtonAction.")]
public static class MessageCardButtonConstants
{
    /// <summary>
    /// Matches MessageButtonAction names for three actions; there is no constant for Ignore.
    /// </summary>
    public const string Approve = "Approve";
    public const string Deny = "Deny";
    public const string Refresh = "Refresh";
}
