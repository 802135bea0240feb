/*
 * Empty abstract base that keeps ServiceBase's registration and lifecycle unchanged.
 */
namespace Telbenix.Core
{
    public abstract class LogServiceBase : ServiceBase { }
}
