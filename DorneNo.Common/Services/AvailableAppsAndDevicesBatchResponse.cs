/*
 * Extends BatchResult with the managed devices and mobile apps gathered from a batch. Both lists
 * start empty, and each setter copies its input into a new list, so later changes to the source
 * are not seen.
 */
using Microsoft.Graph.Models;

namespace DorneNo.Common.Services;

public class AvailableAppsAndDevicesBatchResponse : BatchResult
{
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
}
