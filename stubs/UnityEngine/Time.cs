// Stand-in for UnityEngine's UnityEngine.Time: frame count and clock, advanced by UnityHost.RunFrame (1/60 s a frame).
namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }

        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            deltaTime = 1f / 60f;
            time += deltaTime;
        }
    }
}
