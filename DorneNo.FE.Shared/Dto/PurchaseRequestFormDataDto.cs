using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// The purchase form.
/// </summary>
public class PurchaseRequestFormDataDto
{
    public PurchaseRequestEntity Request { get; set; } = new();
}
