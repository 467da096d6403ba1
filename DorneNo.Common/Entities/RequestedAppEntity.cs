/*
 * A requested app record whose row key and partition key are the same new GUID.
 */
namespace DorneNo.Common.Entities;

public class RequestedAppEntity : AppEntity
{
    #region Constructors

    public RequestedAppEntity() : base()
    {
        var guid = Guid.NewGuid().ToString();
        RowKey = guid;
        PartitionKey = guid;
    }

    #endregion
}
