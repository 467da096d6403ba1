using Azure.Data.Tables;
using Lumagate.Data.TableStorage.Interfaces;

namespace Lumagate.Data.TableStorage.Providers.AzureClient;

/// <summary>
/// Builds table clients of one storage account from its connection string.
/// </summary>
public class AzureTableStorageClientFactory : ITableStorageClientFactory
{
    private readonly TableServiceClient serviceClient;

    public AzureTableStorageClientFactory(string connectionString)
    {
        serviceClient = new TableServiceClient(connectionString);
    }

    public TableClient CreateTableClient(string tableName) => serviceClient.GetTableClient(tableName);
}
