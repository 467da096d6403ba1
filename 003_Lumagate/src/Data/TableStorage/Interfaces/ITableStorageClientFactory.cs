using Azure.Data.Tables;

namespace Lumagate.Data.TableStorage.Interfaces;

/// <summary>
/// Hands out the client of one table by name.
/// </summary>
public interface ITableStorageClientFactory
{
    TableClient CreateTableClient(string tableName);
}
