/*
 * Holds naming, location and assignment data for one device. Grades and admin groups can only be
 * replaced through setters that drop duplicates.
 */
using System.Collections.Generic;

namespace DorneNo.Common
{
    public class DeviceNameMapping
    {
        public string DeviceName { get; set; }
        public string UsageType { get; set; } = "Student";
        public string CustomGroupingValue { get; set; }
        public string SerialNumber { get; set; }
        public string AssetTag { get; set; }
        public string LocationCode { get; set; }
        public string AssignedRoom { get; set; }
        public IEnumerable<string> AssignedGrades { get; private set; } = new List<string>();
        public IEnumerable<string> AssignedAdminGroups { get; private set; } = new List<string>();
        public bool IgnoreInAutomation { get; set; }

        /// <summary>
        /// Distinct compares exactly, so ["7A","7a","7A"] becomes ["7A","7a"]; a null argument
        /// throws from Distinct. SetAssignedGrades below works the same way.
        /// </summary>
        public void SetAssignedAdminGroups(IEnumerable<string> assignedAdminGroups)
        {
            AssignedAdminGroups = assignedAdminGroups.Distinct().ToList();
        }

        public void SetAssignedGrades(IEnumerable<string> assignedGrades)
        {
            AssignedGrades = assignedGrades.Distinct().ToList();
        }
    }
}
