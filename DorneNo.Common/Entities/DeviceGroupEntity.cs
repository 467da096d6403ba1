/*
 * Describes a named device group owned by another entity, identified by its row key and owner
 * type. The entity may carry a linked Azure AD group id and name.
 */
using Lumagate.Data.TableStorage;
using System;

namespace DorneNo.Common.Entities
{
    public class DeviceGroupEntity : BaseTableEntity
    {
        public DeviceGroupEntity(string groupName, string ownerRowKey, string ownerType)
        {
            this.Name = groupName;
            this.OwnerRowKey = ownerRowKey;
            this.OwnerType = ownerType;
            this.RowKey = Guid.NewGuid().ToString();
            // Partitioning by owner row key groups all of one owner's device groups together.
            this.PartitionKey = ownerRowKey;
        }

        /// <summary>
        /// Assigns a GUID row key but leaves PartitionKey unset.
        /// </summary>
        public DeviceGroupEntity() : base() {
            this.RowKey = Guid.NewGuid().ToString();
        }

        public string AadGroupId { get; set; }
        public string AadGroupName { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Grade | Room
        /// </summary>
        public string GroupType { get; set; } = DeviceGroupType.Grade;
        public string OwnerType { get; set; } = DeviceGroupOwnerType.Location;
        public string OwnerRowKey { get; set; }
    }
}
