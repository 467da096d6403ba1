/*
 * Links one app to one tag as a table row; the app key is the partition and "app_tag" is the
 * RowKey, so "a1" and "t3" give "a1_t3".
 */
using Lumagate.Data.TableStorage;
using System.ComponentModel.DataAnnotations;

namespace DorneNo.Common.Entities
{
    public class AppTagAssignmentEntity : BaseTableEntity
    {

        public AppTagAssignmentEntity(string appRowKey, string tagRowKey)
        {
            TagRowKey = tagRowKey;
            AppRowKey = appRowKey;
            RowKey = appRowKey + "_" + tagRowKey;
            PartitionKey = appRowKey;
        }

        public AppTagAssignmentEntity() { }

        public string TagRowKey { get; set; }
        public string AppRowKey { get; set; }

    }
}
