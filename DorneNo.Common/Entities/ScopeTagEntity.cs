/*
 * Table entity for a scope tag, keyed by its lower-cased display name and storing that name
 * upper-cased, so names that differ only in case get the same key.
 */
using Lumagate.Data.TableStorage;
using System.Globalization;

namespace DorneNo.Common.Entities;

public class ScopeTagEntity:BaseTableEntity
{
    #region Constructors
    public ScopeTagEntity(string displayName)
    {
        // An empty name also throws ArgumentNullException.
        if (string.IsNullOrEmpty(displayName))
        {
            throw new ArgumentNullException(nameof(displayName));
        }

        // Case mapping uses the current culture, so the stored name and keys can differ between
        // machines with different culture settings.
        DisplayName = displayName.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        RowKey = displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture);
        PartitionKey = displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture);
    }

    public ScopeTagEntity()
    {
    }

    #endregion
    #region Properties
    public int? TagId { get; set; }
    public string DisplayName { get; set; } = null!;
    public string? Description { get; set; }
    public bool IsBuiltIn { get; set; }
    public string? GroupIdForAutoAssignment { get; set; }
    #endregion Properties
}
