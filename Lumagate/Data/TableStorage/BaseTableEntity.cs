using Azure;
using Azure.Data.Tables;
using System.Runtime.Serialization;

namespace Lumagate.Data.TableStorage;

/// <summary>
/// Base of every table row: the Azure Table keys and system columns, plus a creation stamp set
/// when the object is built.
/// </summary>
public class BaseTableEntity : ITableEntity
{
    public string PartitionKey { get; set; } = default!;
    public string RowKey { get; set; } = default!;
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }

    /// <summary>
    /// Set once when the entity is created; a row read from a table overwrites it with the
    /// stored value.
    /// </summary>
    public DateTimeOffset DateCreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The row key, prefixed by "partition:" when the partition key differs from it. Not stored.
    /// </summary>
    [IgnoreDataMember]
    public string Id => string.IsNullOrEmpty(PartitionKey) || PartitionKey == RowKey ? RowKey : $"{PartitionKey}:{RowKey}";

    public BaseTableEntity()
    {
    }
}
