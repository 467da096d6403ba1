using Microsoft.Extensions.Localization;

namespace DorneNo.Common;

/// <summary>
/// Model to represent shared resource
/// </summary>
public class SharedResource : ISharedResource
{
    /// <summary>
    /// The localizer is typed to SharedResource, so lookups resolve against that class's resource
    /// set.
    /// </summary>
    private readonly IStringLocalizer _localizer;

    /// <summary>
    /// Constructor to initialize the shared resource
    /// </summary>
    /// <param name="localizer"></param>
    public SharedResource(IStringLocalizer<SharedResource> localizer)
    {
        _localizer = localizer;
    }

    /// <summary>
    /// Representing shared resource localizer
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public string this[string index] => _localizer[index];
}
