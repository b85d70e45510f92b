/*
 * Drives push-to-talk voice input from Unity: each frame it ticks the engine, starts listening
 * when the talk key goes down unless console input has focus, and stops listening and dispatches
 * on release. Nothing happens until Configure supplies an engine. Losing application focus cancels
 * listening, and destroying the component shuts the engine down.
 */
using Key = UnityEngine.InputSystem.Key;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Application = UnityEngine.Application;
using UnityEngine;

namespace VoiceEngine.Commands
{
    public sealed class VoiceCommandInputBehaviour : MonoBehaviour
    {
        [SerializeField] private Key talkKey = Key.V;

        private VoiceCommandEngine _engine;

        public Key TalkKey { get { return talkKey; } set { talkKey = value; } }

        /// <summary>
        /// A null engine is rejected here, so Update's null check only covers the time before
        /// Configure runs.
        /// </summary>
        public void Configure(VoiceCommandEngine engine) { _engine = engine != null ? engine : throw new System.ArgumentNullException("engine"); }

        /// <summary>
        /// Lets the game keep running and listening while its window is not focused.
        /// </summary>
        void Awake() { Application.runInBackground = true; }

        void Update()
        {
            _engine?.Tick();

            var keyboard = Keyboard.current;
            if (_engine == null || keyboard == null) { return; }

            if (keyboard[talkKey].wasPressedThisFrame && !_engine.ConsoleInputFocused)
            {
                _engine.StartListening();
            }

            if (keyboard[talkKey].wasReleasedThisFrame)
            {
                StopListening();
            }
            else if (_engine.MicListening && !keyboard[talkKey].isPressed)
            {
                // Covers a key that is up while the mic still listens without a release event this
                // frame, so listening never outlives the held key.
                _engine.CancelListening("talk key no longer held");
            }
        }

        async void StopListening()
        {
            await _engine.StopListeningAndDispatch();
        }

        void OnApplicationFocus(bool focused) { if (!focused) { _engine?.CancelListening("application lost focus"); } }

        void OnDestroy() { _engine?.Shutdown(); }
    }
}
