/*
 * Empty abstract service base that adds nothing to ServiceBase's registration or lifecycle.
 */
namespace Telbenix.Core
{
    public abstract class RepositoryServiceBase : ServiceBase
    {
    }
}
