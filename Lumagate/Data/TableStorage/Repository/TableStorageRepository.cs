using Lumagate.Data.TableStorage.Interfaces;

namespace Lumagate.Data.TableStorage.Repository;

/// <summary>
/// The repository of one table's entities. A subclass names the table, makes new row keys and
/// maps an entity id to its partition.
/// </summary>
public abstract class TableStorageRepository<T> where T : BaseTableEntity, new()
{
    protected TableStorageRepository(ITableStorageClientFactory factory)
    {
    }

    public abstract string TableName { get; }

    public abstract string GenerateRowKey(T entity);

    public abstract string ResolvePartitionKey(string entityId);
}
