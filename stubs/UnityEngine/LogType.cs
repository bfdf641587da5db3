// Stand-in for the Unity engine's LogType: the kinds that Debug hands on.
namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }
}
