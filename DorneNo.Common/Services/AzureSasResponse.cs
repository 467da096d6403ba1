namespace DorneNo.Common.Services;

/// <summary>
/// Define class to generate SAS Response
/// </summary>
public class AzureSasResponse
{
    #region Public Properties
    /// <summary>
    /// The Expiration date and time stamp for the SAS
    /// </summary>
    public DateTimeOffset? ExpiryDateTime { get; set; }

    /// <summary>
    /// The ciphered SAS value
    /// </summary>
    public string? Value { get; set; }
    #endregion
}
