/*
 * Empty classes that can serve as type keys for shared localized resources.
 */
namespace DorneNo.FE.Client.Localization;

public class CommonSharedResources
{
}

public class FeSharedResources
{
}
