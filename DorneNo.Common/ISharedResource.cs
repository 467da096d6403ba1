namespace DorneNo.Common;

/// <summary>
/// Looks up a shared resource string by its key.
/// </summary>
public interface ISharedResource
{
    string this[string index] { get; }
}
