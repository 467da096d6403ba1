/*
 * Declares an empty GraphApiService class with no members or state.
 */
namespace DorneNo.Common.Services
{
    public class GraphApiService
    {
    }
}
