/*
 * Action names that views forward to their AnimationUI children.
 */
namespace Telbenix.Core
{
    public class ViewDefine
    {
        public const string SHOW_ACTION_NAME = "SHOW";
        public const string HIDE_ACTION_NAME = "HIDE";
        public const string IDLE_ACTION_NAME = "IDLE";
    }
}
