// Stand-in for the Unity player loop, Time, Input and Debug, written from the plug-in's calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own frame loop, driven by the Host and the tests. One Step is one frame:
    /// Time advances by DeltaTime, the input set beforehand applies, then Start (before a
    /// behaviour's first Update), Update, coroutines, SystemsUpdate, LateUpdate and the
    /// Destroy calls of the frame.
    /// </summary>
    public static partial class Frames
    {
        /// <summary>Simulated length of one frame in seconds.</summary>
        internal const float DeltaTime = 1f / 30f;

        /// <summary>Raised each frame after the coroutines (ECS worlds update here).</summary>
        public static event Action SystemsUpdate;

        public static void Step()
        {
            try
            {
                Time.BeginFrame();
                Input.BeginFrame();
                Engine.RunStart();
                Engine.RunMessage("Update");
                Engine.TickCoroutines();
                Action systems = SystemsUpdate;
                if (systems != null)
                {
                    foreach (Action system in systems.GetInvocationList())
                    {
                        try
                        {
                            system();
                        }
                        catch (Exception e)
                        {
                            Engine.LogException(e);
                        }
                    }
                }
                Engine.RunMessage("LateUpdate");
                Engine.RunPendingDestroys();
            }
            finally
            {
                Input.EndFrame();
            }
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                Step();
        }

        /// <summary>Steps as many frames as the seconds take at DeltaTime (rounded up).</summary>
        public static void RunSeconds(float seconds)
        {
            Step((int)Math.Ceiling(seconds / DeltaTime - 1e-4));
        }
    }

    /// <summary>Simulated time: one clock that advances by Frames.DeltaTime a frame (game and unscaled time alike).</summary>
    public static partial class Time
    {
        internal static double s_time;

        public static float time => (float)s_time;

        public static float deltaTime => Frames.DeltaTime;

        public static float unscaledTime => (float)s_time;

        public static int frameCount { get; private set; }

        /// <summary>Stored only: frames keep the simulated Frames.DeltaTime.</summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        internal static void BeginFrame()
        {
            frameCount++;
            s_time += Frames.DeltaTime;
        }
    }

    /// <summary>Key and mouse input; the Set methods give input for the next frame only.</summary>
    public static partial class Input
    {
        private static readonly System.Collections.Generic.HashSet<KeyCode> s_nextKeysDown = new System.Collections.Generic.HashSet<KeyCode>();
        private static readonly System.Collections.Generic.HashSet<KeyCode> s_keysDown = new System.Collections.Generic.HashSet<KeyCode>();
        private static readonly bool[] s_nextMouseDown = new bool[3];
        private static readonly bool[] s_nextMouseUp = new bool[3];
        private static readonly bool[] s_mouseDown = new bool[3];
        private static readonly bool[] s_mouseUp = new bool[3];

        public static bool GetKeyDown(KeyCode key)
        {
            return s_keysDown.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return s_mouseDown[button];
        }

        public static bool GetMouseButtonUp(int button)
        {
            return s_mouseUp[button];
        }

        public static void SetKeyDown(KeyCode key)
        {
            s_nextKeysDown.Add(key);
        }

        public static void SetMouseButtonDown(int button)
        {
            s_nextMouseDown[button] = true;
        }

        public static void SetMouseButtonUp(int button)
        {
            s_nextMouseUp[button] = true;
        }

        internal static void BeginFrame()
        {
            s_keysDown.UnionWith(s_nextKeysDown);
            s_nextKeysDown.Clear();
            for (int i = 0; i < 3; i++)
            {
                s_mouseDown[i] = s_nextMouseDown[i];
                s_mouseUp[i] = s_nextMouseUp[i];
                s_nextMouseDown[i] = false;
                s_nextMouseUp[i] = false;
            }
        }

        internal static void EndFrame()
        {
            s_keysDown.Clear();
            for (int i = 0; i < 3; i++)
            {
                s_mouseDown[i] = false;
                s_mouseUp[i] = false;
            }
        }
    }

    public enum KeyCode
    {
        Escape = 27
    }

    /// <summary>Writes log lines to standard output; warnings and errors are marked.</summary>
    public static partial class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(Text(message));
        }

        public static void LogWarning(object message)
        {
            Console.Out.WriteLine("[Warning] " + Text(message));
        }

        public static void LogError(object message)
        {
            Console.Out.WriteLine("[Error] " + Text(message));
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }
    }
}
