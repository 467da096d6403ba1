/*
 * Holds one user's details: the user, a photo string, group ids, managed devices and mobile apps.
 * Each setter replaces its collection with a new list. Only group ids are deduplicated, so
 * ["g1","g1","g2"] becomes ["g1","g2"], while repeated devices or apps are kept.
 */
using Microsoft.Graph.Models;
using DorneNo.Common.Services;

namespace DorneNo.Common
{
    public class UserDetailsBatchResponse : BatchResult
    {
        public User User { get; set; }
        public string UserPhoto { get; set; }
        public IEnumerable<string> GroupIds { get; private set; } = new List<string>();
        public IEnumerable<ManagedDevice> ManagedDevices { get; private set; } = new List<ManagedDevice>();
        public IEnumerable<MobileApp> MobileApps { get; private set; } = new List<MobileApp>();

        public void SetManagedDevices(IEnumerable<ManagedDevice> managedDevices)
        {
            ManagedDevices = managedDevices.ToList();
        }

        public void SetMobileApps(IEnumerable<MobileApp> mobileApps)
        {
            MobileApps = mobileApps.ToList();
        }

        public void SetGroupIds(IEnumerable<string> groupIds)
        {
            GroupIds = groupIds.Distinct().ToList();
        }
    }
}
