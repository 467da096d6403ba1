/*
 * Maps one parent group to the distinct ids of its member objects.
 */
namespace DorneNo.Common
{
    public class GroupMembersMapping
    {
        public string ParentGroupId { get; set; }

        public IEnumerable<string> MemberObjectIds { get; private set; } = new List<string>();

        public GroupMembersMapping(string parentGroupId, IEnumerable<string> memberObjectIds)
        {
            // memberObjectIds is checked before parentGroupId, so when both are invalid the null
            // list is the one reported. Duplicates are dropped, so ["a","b","a"] becomes
            // ["a","b"].
            ArgumentNullException.ThrowIfNull(memberObjectIds, nameof(memberObjectIds));

            if (string.IsNullOrEmpty(parentGroupId))
            {
                throw new ArgumentNullException(nameof(parentGroupId));
            }

            ParentGroupId = parentGroupId;
            MemberObjectIds = memberObjectIds.Distinct().ToList();
        }

        public void SetMemberObjectIds(IEnumerable<string> memberObjectIds)
        {
            MemberObjectIds = memberObjectIds.Distinct().ToList();
        }
    }
}
