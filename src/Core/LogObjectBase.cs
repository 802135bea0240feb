/*
 * Empty abstract base that keeps ObjectBase's Unity lifecycle and disposal unchanged.
 */
namespace Telbenix.Core
{
    public abstract class LogObjectBase : ObjectBase { }
}
