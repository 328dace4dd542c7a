// Stand-in for Unity (UnityEngine): time, logging, application, resources, animation and audio, as plain
// holders with the state FutureTrain's scripts read back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static float scale = 1f;
        public static float timeScale { get => scale; set => scale = Mathf.Max(0f, value); }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds;
            deltaTime = seconds * scale; time += deltaTime;
        }
        internal static void Reset() { scale = 1f; deltaTime = unscaledDeltaTime = time = unscaledTime = 0; frameCount = 0; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        /// <summary>
        /// Unity uses the context to link the message to that object; here it is ignored.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; in Unity it is false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static void Quit() => EngineLoop.QuitRequested = true;
    }

    /// <summary>No resource files exist, so nothing is found.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>The state last played.</summary>
        public string State { get; private set; }
        /// <summary>
        /// string.GetHashCode can differ between .NET runs, so these ids, unlike Unity's, may
        /// change from one run to the next.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void Play(string stateName, int layer, float normalizedTime) => State = stateName;
        public void Rebind() { parameters.Clear(); State = null; }
        /// <summary>
        /// Unity advances the animation by deltaTime here; this body does nothing.
        /// </summary>
        public void Update(float deltaTime) { }
        public void SetBool(int id, bool value) => parameters[id] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
    }

    public sealed class AudioClip : Object { }
    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        private bool paused;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; paused = false; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { isPlaying = false; paused = false; }
        public void Pause() { if (isPlaying) { isPlaying = false; paused = true; } }
        public void UnPause() { if (paused) { isPlaying = true; paused = false; } }
    }
}
