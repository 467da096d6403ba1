/*
 * Links one app token to one location as a table row, partitioned by the token key, with RowKey
 * "token_location"; "t1" and "l2" give "t1_l2".
 */
using Lumagate.Data.TableStorage;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorneNo.Common.Entities
{
    public class AppTokenLocationAssignmentEntity : BaseTableEntity
    {

        public AppTokenLocationAssignmentEntity(string appTokenRowKey, string locationRowKey)
        {
            LocationRowKey = locationRowKey;
            AppTokenRowKey = appTokenRowKey;
            RowKey = appTokenRowKey + "_" + locationRowKey;
            PartitionKey = appTokenRowKey;
        }

        public AppTokenLocationAssignmentEntity() { }

        public string LocationRowKey { get; set; }

        /// <summary>
        /// Both property names below set both fields and read the same one, so the old name and the
        /// new one always agree; each field starts as an empty string.
        /// </summary>
        private string vppTokenRowKey = String.Empty;
        private string appTokenRowKey = String.Empty;
        public string AppTokenRowKey { get { return vppTokenRowKey; } set { appTokenRowKey = value; vppTokenRowKey = value; } }
        [Obsolete("Use AppTokenRowKey")]
        public string VppTokenRowKey { get { return vppTokenRowKey; } set { appTokenRowKey = value; vppTokenRowKey = value; } }
    }
}
