namespace Lumagate.Internal.Activation.Models;

/// <summary>
/// A product's activation request: who the customer is, how to reach them and usage figures.
/// </summary>
public class ActivationRequest
{
    public string ProductName { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string SubscriptionId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public ContactDetails ContactDetails { get; set; } = new();

    /// <summary>
    /// Usage figures by name; starts empty.
    /// </summary>
    public Dictionary<string, string> UsageDetails { get; set; } = new();
}
