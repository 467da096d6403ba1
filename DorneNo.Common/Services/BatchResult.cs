/*
 * Holds a batch's Graph ServiceExceptions, starting empty; SetErrors replaces them with a copied
 * list.
 */
using Microsoft.Graph;

namespace DorneNo.Common.Services;

public class BatchResult
{
    public IEnumerable<ServiceException> Errors { get; private set; } = new List<ServiceException>();
    
    public void SetErrors(IEnumerable<ServiceException> errors)
    {
        Errors = errors.ToList();
    }
}
