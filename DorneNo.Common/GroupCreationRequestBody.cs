/*
 * Describes a new security group and turns it into a Models.Group or a BetaModels.Group. The
 * constructor fills the fields, and ToGroup and ToBetaGroup copy them in the same way, so a change
 * to one copy method should be mirrored in the other. The class does not derive from
 * JsonRequestBody, so it has no serializing helpers.
 */
namespace DorneNo.Common
{
    public class GroupCreationRequestBody
    {
        public bool SecurityEnabled { get; set; } = true;

        public List<string> GroupTypes { get; set; } = new List<string>();

        public GroupCreationRequestBody(string displayName, string description = "Created by DorneNo", bool isDynamic = false, string membershipRule = null)
        {
            DisplayName = displayName;
            // MailNickname is the first 10 characters of a new GUID string: 8 hex digits, a hyphen
            // and one more hex digit. Each instance therefore gets a value that has nothing to do
            // with the display name.
            MailNickname = Guid.NewGuid().ToString().Substring(0, 10);
            Description = description;
            // The group becomes dynamic only when isDynamic is true and a rule is given. Otherwise
            // GroupTypes stays empty and the group has no rule.
            if (isDynamic && !string.IsNullOrEmpty(membershipRule))
            {
                GroupTypes = new List<string> { "DynamicMembership" };
                MembershipRuleProcessingState = "On";
                MembershipRule = membershipRule;
            }
        }

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool MailEnabled { get; set; }
        public string MailNickname { get; set; }
        public string MembershipRule { get; set; }
        public string MembershipRuleProcessingState { get; set; }

        public Models.Group ToGroup()
        {
            var group = new Models.Group
            {
                DisplayName = DisplayName,
                Description = Description,
                MailNickname = MailNickname,
                MailEnabled = MailEnabled,
                SecurityEnabled = SecurityEnabled
            };
            // GroupTypes has a public setter and may be null. The list is copied, so later edits
            // to this body do not change the model.
            if (GroupTypes != null)
            {
                group.GroupTypes = GroupTypes.ToList();
            }
            // Rule and processing state are copied together, and only when a rule exists.
            if (!string.IsNullOrEmpty(MembershipRule))
            {
                group.MembershipRule = MembershipRule;
                group.MembershipRuleProcessingState = MembershipRuleProcessingState;
            }

            return group;
        }

        public BetaModels.Group ToBetaGroup()
        {
            var group = new BetaModels.Group
            {
                DisplayName = DisplayName,
                Description = Description,
                MailNickname = MailNickname,
                MailEnabled = MailEnabled,
                SecurityEnabled = SecurityEnabled
            };
            if (GroupTypes != null)
            {
                group.GroupTypes = GroupTypes.ToList();
            }
            if (!string.IsNullOrEmpty(MembershipRule))
            {
                group.MembershipRule = MembershipRule;
                group.MembershipRuleProcessingState = MembershipRuleProcessingState;
            }

            return group;
        }
    }
}
