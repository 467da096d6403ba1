/*
 * Maps one member group to the distinct ids of its parent groups, which is GroupMembersMapping
 * seen from the other side.
 */
namespace DorneNo.Common
{
    public class GroupMembershipMapping
    {
        public string MemberGroupId { get; set; }

        public IEnumerable<string> ParentGroupIds { get; private set; } = new List<string>();

        public GroupMembershipMapping(string memberGroupId, IEnumerable<string> parentGroupIds)
        {
            ArgumentNullException.ThrowIfNull(parentGroupIds, nameof(parentGroupIds));

            if (string.IsNullOrEmpty(memberGroupId))
            {
                throw new ArgumentNullException(nameof(memberGroupId));
            }

            MemberGroupId = memberGroupId;
            ParentGroupIds = parentGroupIds.Distinct().ToList();
        }

        /// <summary>
        /// Replaces the whole list and drops duplicates; a null argument throws from Distinct.
        /// </summary>
        public void SetParentGroupIds(IEnumerable<string> parentGroupIds)
        {
            ParentGroupIds = parentGroupIds.Distinct().ToList();
        }
    }
}
