/*
 * Load states. The declared order lets State >= Finished mean the load has ended.
 */
namespace Waters
{
    public enum LoadingState
    {
        Detected,
        Ready,
        Loading,
        Finished,
        Error,
        Offline
    }
}
