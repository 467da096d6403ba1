using DorneNo.Common.Interfaces;

namespace DorneNo.Common.Services
{
    public partial class AzureStorageService : IAzureStorageService
    {
    }
}
