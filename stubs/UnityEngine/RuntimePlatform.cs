// Stand-in for the Unity engine's RuntimePlatform: the Windows player and this machine's player.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer,
        LinuxPlayer
    }
}
