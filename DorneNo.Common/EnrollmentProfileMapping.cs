/*
 * Pairs a device serial number with the enrollment profile id to assign to it.
 */
namespace DorneNo.Common
{
    public class EnrollmentProfileMapping
    {
        public string SerialNumber { get; set; }
        public string EnrollmentProfileId { get; set; }
    }
}
