/*
 * Table entity for a user's profile, notification defaults and remembered choices, using the user
 * id as both row and partition key so each user has one row in its own partition.
 */
using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities;

public class UserEntity : BaseTableEntity
{
    #region Constructors
    public UserEntity(string userId)
    {
        RowKey = userId;
        PartitionKey = userId;
    }
    /// <summary>
    /// Leaves both keys unset for the caller to fill in.
    /// </summary>
    public UserEntity()
    {
    }

    /// <summary>
    /// By default a user is notified on both success and failure, by email and not by Teams.
    /// </summary>
    public string NotificationPreference { get; set; } = "SuccessAndFailure";
    public bool NotifyByEmailDefault { get; set; } = true;

    #endregion
    #region Properties
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? Upn { get; set; }
    public string? SavedBillingCode { get; set; }
    public string? LocationShortCode { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? LocationRowKey { get; set; }
    public string? LastUsedLocationRowKey { get; set; }
    public string? LastRequestRowKey { get; set; }
    public string? TeamsConversationReference { get; set; }

    public bool NotifyByTeamsDefault { get; set; } = false;

    public int DefaultUtcOffsetInMinutes { get; set; }
    /// <summary>
    /// Converts the stored minutes to a TimeSpan; for example, -300 gives an offset of minus five
    /// hours, and the default 0 gives UTC.
    /// </summary>
    public TimeSpan GetPreferredUtcOffset()
    {
        return TimeSpan.FromMinutes(DefaultUtcOffsetInMinutes);
    }
    #endregion Properties
}
