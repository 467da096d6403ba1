namespace Lumagate.Data.TableStorage.Interfaces;

/// <summary>
/// Hands the table clients of one storage account to the repositories.
/// </summary>
public interface ITableStorageClientFactory
{
}
