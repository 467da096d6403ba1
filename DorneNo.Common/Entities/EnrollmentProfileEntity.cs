/*
 * Stores an enrollment profile keyed by its profile id, with a naming format, description and
 * optional location.
 */
using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities
{
    public class EnrollmentProfileEntity : BaseTableEntity
    {
        public EnrollmentProfileEntity() { }

        /// <summary>
        /// The profile id is both RowKey and PartitionKey. The ProfileId property is not set by
        /// this constructor.
        /// </summary>
        public EnrollmentProfileEntity(string profileId)
        {
            this.RowKey = profileId;
            this.PartitionKey = profileId;
        }

        public string ProfileId { get; set; }
        public string Name { get; set; }
        public string DeviceNameFormat { get; set; }
        public string Description { get; set; }
        public bool EnabledForElronoNaming { get; set; }
        public string LocationRowKey { get; set; }
    }
}
