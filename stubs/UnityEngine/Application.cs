// Plain stand-in for the Unity engine's UnityEngine assembly, which only runs inside Unity: the
// Application paths and platform that UnityKit reads by reflection, settable before first use.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        Android
    }

    public static class Application
    {
        public static string dataPath { get; set; }

        public static string streamingAssetsPath { get; set; }

        public static string persistentDataPath { get; set; }

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }
}
