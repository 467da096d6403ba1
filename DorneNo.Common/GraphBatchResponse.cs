/*
 * Holds the items of one Graph batch response, empty by default.
 */
using Microsoft.Graph;
using System.Collections.Generic;

namespace DorneNo.Common;

public class GraphBatchResponse
{
    public IEnumerable<GraphBatchResponseItem> Responses { get; set; } = new List<GraphBatchResponseItem>();
}
