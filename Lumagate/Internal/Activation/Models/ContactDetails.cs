/*
 * Holds the customer's postal address, root domain, organisation name, email and phone for an
 * activation request as plain strings. Every field starts empty, so an unset field reads as empty
 * rather than null.
 */
namespace Lumagate.Internal.Activation.Models;

/// <summary>
/// The customer's address and contact of an activation request.
/// </summary>
public class ContactDetails
{
    public string Street { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string RootDomain { get; set; } = string.Empty;
    public string OrganizationName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
}
