// Stand-in for Unity: Screen and Cursor. There is no window; the values are stored so they can be read back.
namespace UnityEngine
{
    public static class Screen
    {
        static Screen() { StandIn.Host.OnReset += () => { width = 1920; height = 1080; }; }

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        static Cursor() { StandIn.Host.OnReset += () => { lockState = CursorLockMode.None; visible = true; }; }

        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }
}
