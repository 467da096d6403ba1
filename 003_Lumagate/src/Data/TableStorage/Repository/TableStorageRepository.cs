using Azure;
using Azure.Data.Tables;
using Lumagate.Data.TableStorage.Interfaces;

namespace Lumagate.Data.TableStorage.Repository;

/// <summary>
/// Reads and writes the entities of one table. A subclass names the table, makes new row keys
/// and maps an entity id to its partition.
/// </summary>
public abstract class TableStorageRepository<T> where T : BaseTableEntity, new()
{
    private readonly ITableStorageClientFactory factory;
    private TableClient? tableClient;

    protected TableStorageRepository(ITableStorageClientFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        this.factory = factory;
    }

    public abstract string TableName { get; }

    public abstract string GenerateRowKey(T entity);

    public abstract string ResolvePartitionKey(string entityId);

    protected TableClient TableClient => tableClient ??= factory.CreateTableClient(TableName);

    /// <summary>
    /// Inserts or replaces the row; an entity without a row key gets one from GenerateRowKey.
    /// </summary>
    public virtual async Task<T> UpsertAsync(T entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (string.IsNullOrEmpty(entity.RowKey))
        {
            entity.RowKey = GenerateRowKey(entity);
        }

        await TableClient.UpsertEntityAsync(entity, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);
        return entity;
    }

    /// <summary>
    /// Finds the row of an id ("partition:row", or a row key alone); null when there is none.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(string entityId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(entityId);
        var separator = entityId.IndexOf(':', StringComparison.Ordinal);
        var rowKey = separator >= 0 ? entityId[(separator + 1)..] : entityId;
        var response = await TableClient.GetEntityIfExistsAsync<T>(ResolvePartitionKey(entityId), rowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
        return response.HasValue ? response.Value : null;
    }

    /// <summary>
    /// Lists the rows of one partition, or of the whole table when no partition is given.
    /// </summary>
    public virtual async Task<List<T>> ListAsync(string? partitionKey = null, CancellationToken cancellationToken = default)
    {
        var query = partitionKey == null
            ? TableClient.QueryAsync<T>(cancellationToken: cancellationToken)
            : TableClient.QueryAsync<T>(TableClient.CreateQueryFilter($"PartitionKey eq {partitionKey}"), cancellationToken: cancellationToken);
        var entities = new List<T>();
        await foreach (var entity in query.ConfigureAwait(false))
        {
            entities.Add(entity);
        }

        return entities;
    }

    /// <summary>
    /// Deletes the entity's row whatever its version; deleting a missing row does nothing.
    /// </summary>
    public virtual async Task DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await TableClient.DeleteEntityAsync(entity.PartitionKey, entity.RowKey, ETag.All, cancellationToken).ConfigureAwait(false);
    }
}
