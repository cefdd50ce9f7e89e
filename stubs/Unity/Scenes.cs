// Stand-in for the game engine's scenes (UnityEngine.SceneManagement), its input system (UnityEngine.InputSystem)
// and the namespace UnityEngine.EventSystems that the stand-in buttons use.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static int _scenes;
        internal static Scene Active = New();
        // Where objects that last across scene loads live.
        internal static readonly Scene Kept = New();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        private static Scene New() => new Scene { handle = ++_scenes };

        // The engine would read the scene from the game's data; here the game's code hands over what it holds. It is
        // loaded beside the scenes already open, and the objects made by `content` belong to it.
        public static void LoadScene(string sceneName, Action content)
        {
            Scene before = Active, loaded = New();
            Active = loaded;
            try { content(); }
            finally { Active = before; }
            sceneLoaded?.Invoke(loaded, LoadSceneMode.Additive);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        // The key is down from now until the end of the next frame the host runs.
        public bool wasPressedThisFrame { get; private set; }
        public void Press() => wasPressedThisFrame = true;
        internal void EndFrame() => wasPressedThisFrame = false;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey { get; } = new KeyControl();
        internal void EndFrame() => escapeKey.EndFrame();
    }
}

namespace UnityEngine.EventSystems
{
    // Buttons take the pointer's clicks through this.
    public interface IPointerClickHandler { void OnPointerClick(); }
}
