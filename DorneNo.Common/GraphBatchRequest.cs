/*
 * Holds the items of one Graph batch request, empty by default.
 */
namespace DorneNo.Common;

public class GraphBatchRequest
{
    public GraphBatchRequestItem[] Requests { get; set; } = Array.Empty<GraphBatchRequestItem>();
}
