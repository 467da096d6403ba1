/*
 * Links one app to one location as a table row, keyed so that all of an app's location links share
 * the app's partition.
 */
using Lumagate.Data.TableStorage;
using System.ComponentModel.DataAnnotations;

namespace DorneNo.Common.Entities
{
    public class AppLocationAssignmentEntity : BaseTableEntity
    {

        public AppLocationAssignmentEntity(string appRowKey, string locationRowKey)
        {
            LocationRowKey = locationRowKey;
            AppRowKey = appRowKey;
            // App "a1" and location "l9" give RowKey "a1_l9".
            RowKey = appRowKey + "_" + locationRowKey;
            PartitionKey = appRowKey;
        }

        public AppLocationAssignmentEntity() { }

        public string LocationRowKey { get; set; }
        public string AppRowKey { get; set; }

    }
}
