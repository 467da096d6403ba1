/*
 * Holds group fields that are sent as a JSON body through the inherited JsonRequestBody
 * serializers, and can copy them into a Models.Group or a BetaModels.Group. The main constructor
 * derives a mail nickname from the display name and can make the group dynamic. The parameterless
 * constructor leaves every field at its default. The properties carry no JSON attributes, so their
 * names are written camel-cased, for example "mailNickname".
 */
using Lumagate.StringHelpers;
using System.Globalization;

namespace DorneNo.Common
{
    public class GroupUpdateRequestBody : JsonRequestBody
    {
        public bool SecurityEnabled { get; set; } = true;

        public List<string> GroupTypes { get; set; } = new List<string>();

        public GroupUpdateRequestBody(string displayName, string description = "Created by DorneNo", bool isDynamic = false, string membershipRule = "")
        {
            DisplayName = displayName;
            SecurityEnabled = true;
            // The nickname is the display name after RemoveSpecialCharacters, lower-cased with the
            // current culture and then stripped of spaces and hyphens. Because of the culture, the
            // same name can give different nicknames on differently configured machines.
            var mailNickname = displayName
                .RemoveSpecialCharacters()
                .ToLower(CultureInfo.CurrentCulture)
                .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase);
            // A nickname longer than 48 characters is cut to its first 47, so 60 characters become
            // 47.
            if (mailNickname.Length > 48)
            {
                mailNickname = mailNickname.Substring(0, 47);
            }
            MailNickname = mailNickname;
            Description = description;
            // membershipRule defaults to an empty string, so setting isDynamic without a rule
            // changes nothing.
            if (isDynamic && !string.IsNullOrEmpty(membershipRule))
            {
                GroupTypes = new List<string> { "DynamicMembership" };
                MembershipRuleProcessingState = "On";
                MembershipRule = membershipRule;
            }
        }

        /// <summary>
        /// An empty body for a patch that sets only the members given.
        /// </summary>
        public GroupUpdateRequestBody()
        {
        }

        /// <summary>
        /// It is nullable, so it is omitted from the JSON unless set. ToGroup and ToBetaGroup do
        /// not copy it.
        /// </summary>
        public bool? IsAssignableToRole { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string MailNickname { get; set; }
        public bool MailEnabled { get; set; }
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
            // A null GroupTypes is skipped; otherwise the list is copied so that the model stays
            // independent of this body.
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
