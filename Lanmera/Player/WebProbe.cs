/*
 * Lets a person run microphone, audio-playback and frame-rate checks on the web target by key or
 * on-screen button, with results going to the console and to an on-screen log tail. Update feeds
 * the frame-rate meter, orbits this object around a target, polls any active recording and
 * dispatches keys; OnGUI draws the header, buttons, device picker and log. A recording runs from
 * StartRecording through PollRecording into the ReadBackAfterEnd coroutine, which builds a
 * playable capture clip. Recording, preflight and read-back exclude one another through the
 * _isRecording, _preflightRunning and _readingBack flags. Device names are cached by
 * DescribeDevices, and device selection and caps logging read that cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IxdaNo;
using Lanmera.Tribe;
using UnityEngine;
using VoiceEngine;
using VoiceEngine.Speech;

namespace Lanmera.Player
{
    /// <summary>
    /// Interactive probe for the web target. It is useful for measuring and isolating browser capability questions that cannot be learned from a batch run.
    /// </summary>
    public sealed class WebProbe : MonoBehaviour
    {
        /// <summary>
        /// Requested capture rate, and also the fallback frequency for the capture clip when the
        /// recorded clip reports 0 Hz.
        /// </summary>
        const int SampleRate = 16000;
        /// <summary>
        /// Target recorded time, counted from when the device reports recording; the device buffer
        /// is CeilToInt(3)+1 = 4 s, so normally polling stops before the non-looping buffer fills.
        /// </summary>
        const float RecordSeconds = 3f;
        /// <summary>
        /// Maximum lines kept in the on-screen log; OnLog drops the oldest beyond this.
        /// </summary>
        const int LogLines = 18;

        /// <summary>
        /// When set, Update moves this object on a circle around the target each frame; at the
        /// defaults that is radius 9, 3.2 above the target, and a full circle every 360/12 = 30 s.
        /// </summary>
        [SerializeField] Transform _orbitTarget;
        [SerializeField] Transform _campfireRoot;
        [SerializeField] float _orbitRadius = 9f;
        [SerializeField] float _orbitDegreesPerSecond = 12f;

        /// <summary>
        /// Fed unscaled frame times every frame; the header's minimum fps only starts counting once
        /// the meter holds 30 samples.
        /// </summary>
        readonly FrameRateMeter _meter = new();
        readonly List<string> _log = new();

        /// <summary>
        /// _recording is the live clip returned by Microphone.Start; _captured is a copy built
        /// after read-back; this component destroys both.
        /// </summary>
        AudioSource _audio;
        AudioClip _recording;
        AudioClip _captured;

        float _recordStartedAt;
        /// <summary>
        /// Position tracking across polls: _positionMonotonic turns false the first time
        /// GetPosition goes backwards, and _positionSamples counts polls.
        /// </summary>
        int _lastPosition;
        int _positionSamples;
        bool _positionMonotonic = true;
        bool _isRecording;
        bool _readingBack;
        bool _authorizing;
        string _devicesText = "none";
        /// <summary>
        /// Replaced only by DescribeDevices, so it reflects the list as of the last start, focus
        /// change or authorization.
        /// </summary>
        string[] _cachedDevices = Array.Empty<string>();
        /// <summary>
        /// Null means no explicit choice; it is passed as-is to every Microphone call and shown as
        /// the browser default.
        /// </summary>
        string _selectedDevice;
        bool _sawRecording;
        /// <summary>
        /// Elapsed seconds since StartRecording at which IsRecording first became true; -1 until
        /// then.
        /// </summary>
        float _firstRecordingAt = -1f;
        bool _preflightRunning;
        string _lastVerdict = "none";

        string _header = string.Empty;
        float _orbitAngle;
        float _measureStartedAt;
        /// <summary>
        /// float.MaxValue means no minimum yet, which the header shows as 0.
        /// </summary>
        float _measureMinFps = float.MaxValue;

        void Awake()
        {
            // Subscribing in Awake lets the log messages from Start reach the on-screen tail;
            // OnDestroy removes the handler.
            Application.logMessageReceived += OnLog;
            _audio = GetComponent<AudioSource>();
            if (_audio == null) _audio = gameObject.AddComponent<AudioSource>();
            // Zero spatial blend plays clips as 2D, so the orbiting position does not change what
            // is heard.
            _audio.spatialBlend = 0f;
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
            // Stops a recording still in progress and destroys the runtime-created clips.
            if (_isRecording) Microphone.End(_selectedDevice);
            if (_recording != null) Destroy(_recording);
            if (_captured != null) Destroy(_captured);
        }

        void Start()
        {
            _measureStartedAt = Time.realtimeSinceStartup;

            if (_campfireRoot != null)
                CampfireVisualBootstrap.AttachAuthoritative(_campfireRoot, null, false, true);

            Debug.Log($"[probe] platform={Application.platform} unity={Application.unityVersion} "
                    + $"graphics={SystemInfo.graphicsDeviceType} ({SystemInfo.graphicsDeviceName}) "
                    + $"shaderLevel={SystemInfo.graphicsShaderLevel} "
                    + $"screen={Screen.width}x{Screen.height} dpr={Screen.dpi:0} "
                    + $"audioOut={AudioSettings.outputSampleRate}Hz");

            // Read-only at boot: only list the devices. Every action is a key
            // (A, P, R, C, B, 1-9) so we observe before acting.
            _devicesText = DescribeDevices();
            Debug.Log($"[probe] mic devices at start: {_devicesText}");
        }

        void Update()
        {
            _meter.Push(Time.unscaledDeltaTime);
            // Keeps the lowest fps seen, but only after 30 samples are held.
            if (_meter.SampleCount >= 30 && _meter.CurrentFps < _measureMinFps)
                _measureMinFps = _meter.CurrentFps;

            if (_orbitTarget != null)
            {
                // The angle grows without bound, which Sin and Cos tolerate; scaled deltaTime
                // means the orbit halts when timeScale is 0 while the fps meter keeps running.
                _orbitAngle += _orbitDegreesPerSecond * Time.deltaTime;
                var rad = _orbitAngle * Mathf.Deg2Rad;
                var offset = new Vector3(
                    Mathf.Sin(rad) * _orbitRadius,
                    3.2f,
                    Mathf.Cos(rad) * _orbitRadius);
                transform.position = _orbitTarget.position + offset;
                // Aims 1.2 units above the target's pivot rather than at it.
                transform.LookAt(_orbitTarget.position + Vector3.up * 1.2f);
            }

            if (_isRecording) PollRecording();

            // Rebuilt every frame and drawn by OnGUI.
            _header = $"fps={_meter.CurrentFps:0.0} ({_meter.CurrentMilliseconds:0.0} ms) "
                    + $"min={(_measureMinFps < float.MaxValue ? _measureMinFps : 0f):0.0} "
                    + $"elapsed={Time.realtimeSinceStartup - _measureStartedAt:0}s "
                    + $"gfx={SystemInfo.graphicsDeviceType} mic={_devicesText} verdict={_lastVerdict}";

            if (Input.GetKeyDown(KeyCode.A)) RequestAuthorizationOnce();
            if (Input.GetKeyDown(KeyCode.P)) RunPreflight();
            if (Input.GetKeyDown(KeyCode.R)) StartRecording();
            if (Input.GetKeyDown(KeyCode.C)) PlayCaptured();
            if (Input.GetKeyDown(KeyCode.B)) PlayBundledClip();
            // KeyCode.Alpha1 + n maps keys 1–9 to device indexes 0–8.
            for (var n = 0; n < 9; n++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + n)) SelectDevice(n);
            }
        }

        void OnApplicationFocus(bool focus)
        {
            // A change in input availability is the symptom this probe exists to catch.
            _devicesText = DescribeDevices();
            Debug.Log($"[probe] focus={focus} recording={Microphone.IsRecording(_selectedDevice)} devices={_devicesText}");
        }

        void OnApplicationPause(bool paused)
        {
            Debug.Log($"[probe] pause={paused} recording={Microphone.IsRecording(_selectedDevice)}");
        }

        void RequestAuthorizationOnce()
        {
            // Prevents overlapping authorization coroutines; the flag also greys out the action
            // buttons.
            if (_authorizing) return;
            StartCoroutine(RequestAuthorization());
        }

        IEnumerator RequestAuthorization()
        {
            _authorizing = true;
            Debug.Log($"[probe] authorization requested; hasAuth={Application.HasUserAuthorization(UserAuthorization.Microphone)} "
                    + $"devices={DescribeDevices()}");

            var startedAt = Time.realtimeSinceStartup;
            // Suspends until the permission request completes, so the logged duration includes the
            // time the user took to answer.
            yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);

            _devicesText = DescribeDevices();
            Debug.Log($"[probe] authorization result hasAuth={Application.HasUserAuthorization(UserAuthorization.Microphone)} "
                    + $"after {Time.realtimeSinceStartup - startedAt:F2}s devices={_devicesText}");
            LogDeviceCaps();
            _authorizing = false;
        }

        async void RunPreflight()
        {
            // async void, so every exception is caught below; the finally block clears the flag
            // even when Run throws.
            if (_preflightRunning || _isRecording || _readingBack) return;
            _preflightRunning = true;

            // Preflight reports its own device, which may differ from the
            // selected one. Print selection here and let Preflight log its choice.
            Debug.Log($"[probe] preflight requested; devices before: {DescribeDevices()}; " + $"preflight input=default; recording input={_selectedDevice ?? "default"}");
            try
            {
                // The argument matches the 2 s shown on the preflight button.
                MicPreflightReport report = await VoiceEngine.Speech.MicPreflight.Run(2f);
                _lastVerdict = report.Verdict.ToString();
                Debug.Log($"[probe] preflight verdict={report.Verdict} device='{report.DeviceName ?? "none"}' "
                        + $"rms={report.Rms:F4} peak={report.Peak:F3} detail='{report.Detail}'");
                LogDeviceCaps();
            }
            catch (Exception e)
            {
                _lastVerdict = "exception";
                Debug.LogError($"[probe] preflight threw {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                _preflightRunning = false;
            }
        }

        void StartRecording()
        {
            // A new recording waits until any recording, preflight or read-back has finished.
            if (_isRecording || _preflightRunning || _readingBack) return;

            // Log the device state the recording starts from.
            LogDeviceCaps();

            // Destroys the previous clip before its reference is overwritten.
            if (_recording != null) Destroy(_recording);

            _recording = Microphone.Start(_selectedDevice, loop: false, lengthSec: Mathf.CeilToInt(RecordSeconds) + 1, frequency: SampleRate);
            // On null nothing is marked as recording, so the next R press can try again.
            if (_recording == null)
            {
                Debug.LogWarning("[probe] Microphone.Start returned null (denied, no device, or unsupported)");
                return;
            }

            // Resets all per-recording tracking that PollRecording depends on.
            _isRecording = true;
            _recordStartedAt = Time.realtimeSinceStartup;
            _lastPosition = 0;
            _positionMonotonic = true;
            _positionSamples = 0;
            _sawRecording = false;
            _firstRecordingAt = -1f;

            // Print the actual clip values, not what we asked for.
            Debug.Log($"[probe] recording started: clip freq={_recording.frequency} channels={_recording.channels} " + $"length={_recording.length:F2}s requested={SampleRate}Hz");
        }

        /// <summary>
        /// Poll the recording clock without blocking. The browser's permission
        /// prompt can delay the start of recording, so the recording time is
        /// counted from the moment the device reports that it is recording.
        /// </summary>
        void PollRecording()
        {
            var pos = Microphone.GetPosition(_selectedDevice);
            _positionSamples++;
            if (pos < _lastPosition) _positionMonotonic = false;
            _lastPosition = pos;

            var elapsed = Time.realtimeSinceStartup - _recordStartedAt;
            // Measure the recording itself; the wall clock also includes
            // whatever the browser prompt cost.
            var recordedFor = _sawRecording ? elapsed - _firstRecordingAt : 0f;

            var isRecording = Microphone.IsRecording(_selectedDevice);
            if (isRecording && !_sawRecording)
            {
                _sawRecording = true;
                _firstRecordingAt = elapsed;
                Debug.Log($"[probe] IsRecording became true at +{elapsed:F2}s; " + $"clip freq={_recording.frequency} channels={_recording.channels} length={_recording.length:F2}s");
            }

            // Not looping: the device stops itself when the buffer fills, so
            // IsRecording dropping after it started means the cap was hit.
            var capHit = _sawRecording && !isRecording;

            // Hard wall-clock cap so a recording that never reports finishing
            // still ends and reaches the read-back.
            var cap = elapsed >= 5f;

            // Example: if IsRecording turns true at +1.5 s, recordedFor reaches 3 s at elapsed 4.5
            // s, before the 5 s cap; if it turns true at +2.5 s, the cap ends it with only 2.5 s
            // recorded.
            if (recordedFor < RecordSeconds && !capHit && !cap) return;

            var frames = Microphone.GetPosition(_selectedDevice);

            // Take the frame count first, then end the device before reading the clip back.
            Microphone.End(_selectedDevice);
            _isRecording = false;

            // With no frames there is no read-back, so _readingBack stays false and another
            // recording may start.
            if (frames <= 0)
            {
                Debug.LogWarning($"[probe] recording produced no frames after {elapsed:F2}s (capHit={capHit})");
                return;
            }

            // Denominator is the recording time once it started, not the wall
            // clock, which includes any authorization prompt.
            var impliedRate = frames / Mathf.Max(
                0.01f, _sawRecording ? recordedFor : elapsed);
            Debug.Log($"[probe] recording done: frames={frames} elapsed={elapsed:F2}s recordedFor={recordedFor:F2}s impliedRate={impliedRate:0}Hz " + $"clipFreq={_recording.frequency} channels={_recording.channels} " + $"positionMonotonic={_positionMonotonic} polls={_positionSamples} capHit={capHit} " + $"firstRecordingAt={_firstRecordingAt:F2}s " + $"stillRecording={Microphone.IsRecording(_selectedDevice)}");

            // Blocks new recordings and preflight until the coroutine has built _captured.
            _readingBack = true;
            StartCoroutine(ReadBackAfterEnd(_recording, frames));
        }

        IEnumerator ReadBackAfterEnd(AudioClip clip, int frames)
        {
            // At least one channel, so the buffer has frames entries even if the clip reports 0
            // channels.
            var channels = Mathf.Max(1, clip.channels);
            Debug.Log($"[probe] clip metadata after End: samples={clip.samples} " + $"channels={clip.channels} frequency={clip.frequency} length={clip.length:F2}s loadState={clip.loadState}");

            // Sized for interleaved samples: frames × channels.
            var samples = new float[frames * channels];
            var endedAt = Time.realtimeSinceStartup;

            // Read the clip several times after End, since early reads may be
            // zeros. Log every read, not only the largest value, so a rising or
            // a constantly zero level is visible.
            foreach (var wait in new[] { 0f, 0.25f, 0.5f, 1f, 2f, 3f })
            {
                // Waits are cumulative, so the reads happen about 0, 0.25, 0.75, 1.75, 3.75 and
                // 6.75 s after End.
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                // Cleared so each read shows only what GetData wrote this time.
                Array.Clear(samples, 0, samples.Length);
                clip.GetData(samples, 0);
                var rms = MicLevelMeter.Rms(samples, 0, samples.Length);
                var peak = 0f;
                var nonZero = 0;
                for (var n = 0; n < samples.Length; n++)
                {
                    var v = Mathf.Abs(samples[n]);
                    if (v > peak) peak = v;
                    // Samples with magnitude at or below 1e-5 count as silent.
                    if (v > 1e-5f) nonZero++;
                }
                Debug.Log($"[probe] readback +{Time.realtimeSinceStartup - endedAt:0.00}s " + $"rms={rms:F4} peak={peak:F3} nonZero={nonZero}/{samples.Length}");
            }

            if (_captured != null) Destroy(_captured);
            // Built from the last of the six reads; any earlier capture clip is destroyed first.
            _captured = AudioClip.Create("probe-capture", frames, channels,
                clip.frequency > 0 ? clip.frequency : SampleRate, stream: false);
            _captured.SetData(samples, 0);
            _readingBack = false;
        }

        void PlayCaptured()
        {
            // Playback is not blocked by the busy flags; it replaces whatever clip the source was
            // playing.
            if (_captured == null) { Debug.LogWarning("[probe] nothing captured yet"); return; }
            _audio.clip = _captured;
            _audio.Play();
            Debug.Log($"[probe] playing capture: {_captured.length:F2}s at {_captured.frequency}Hz");
        }

        void PlayBundledClip()
        {
            // Loaded from a Resources folder, giving a playback test that does not depend on the
            // microphone.
            var clip = Resources.Load<AudioClip>("SFX/Club/club-hit-person-01");
            if (clip == null) { Debug.LogWarning("[probe] bundled clip not found in Resources"); return; }
            _audio.clip = clip;
            _audio.Play();
            Debug.Log($"[probe] playing bundled clip: {clip.name} {clip.length:F2}s at {clip.frequency}Hz");
        }

        void SelectDevice(int index)
        {
            // The selection is locked while a recording uses it.
            if (_isRecording) return;
            var devices = _cachedDevices; // cache at discovery; never query on a polling path
            // An empty cache, such as before authorization, makes every index out of range.
            if (index < 0 || index >= devices.Length)
            {
                Debug.LogWarning($"[probe] no input device at index {index + 1} (have {devices.Length})");
                return;
            }
            _selectedDevice = devices[index];
            Debug.Log($"[probe] input device selected: {index + 1} '{_selectedDevice}'");
        }

        void LogDeviceCaps()
        {
            foreach (var device in _cachedDevices)
            {
                // Logs the frequency range each cached device reports.
                Microphone.GetDeviceCaps(device, out var min, out var max);
                Debug.Log($"[probe] device '{device}' caps min={min} max={max}");
            }
        }

        string DescribeDevices()
        {
            // The only place the device cache is refreshed.
            var devices = Microphone.devices ?? Array.Empty<string>();
            _cachedDevices = devices;
            return devices.Length == 0 ? "none" : $"{devices.Length} [{string.Join(" | ", devices)}]";
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            // Errors and exceptions are marked "!! ", warnings "! ".
            var prefix = type == LogType.Error || type == LogType.Exception ? "!! "
                       : type == LogType.Warning ? "! "
                       : string.Empty;
            _log.Add(prefix + condition);
            while (_log.Count > LogLines) _log.RemoveAt(0);
        }

        void DrawDevicePicker()
        {
            var devices = _cachedDevices;
            if (devices.Length == 0) { GUILayout.Label("input: none listed (authorize first)"); return; }
            GUILayout.Label($"input: {_selectedDevice ?? "browser default"}  (click or press 1-{Mathf.Min(devices.Length, 9)})");
            // Toggles are disabled while busy; GUI.enabled is restored afterwards so later
            // controls are not greyed.
            GUI.enabled = !_isRecording && !_preflightRunning && !_readingBack;
            for (var n = 0; n < devices.Length; n++)
            {
                var selected = string.Equals(devices[n], _selectedDevice, StringComparison.Ordinal);
                var choice = GUILayout.Toggle(selected, $" {n + 1}. {devices[n]}");
                // Only clicking an unselected entry changes the choice; clicking the selected one
                // cannot return to the default device.
                if (choice && !selected) SelectDevice(n);
            }
            GUI.enabled = true;
        }

        void OnGUI()
        {
            // Fills the screen height less a 10-pixel margin top and bottom.
            GUILayout.BeginArea(new Rect(10, 10, 620, Screen.height - 20), GUI.skin.box);

            GUILayout.Label(_header);

            GUILayout.BeginHorizontal();
            // Authorization, preflight and recording buttons are disabled during any busy state,
            // including authorization.
            GUI.enabled = !_preflightRunning && !_isRecording && !_readingBack && !_authorizing;
            if (GUILayout.Button("Authorize mic")) RequestAuthorizationOnce();
            if (GUILayout.Button("Preflight (2 s)")) RunPreflight();
            if (GUILayout.Button($"Record {RecordSeconds:0} s")) StartRecording();
            GUI.enabled = true;
            // Playback buttons stay enabled at all times.
            if (GUILayout.Button("Play capture")) PlayCaptured();
            if (GUILayout.Button("Play bundled clip")) PlayBundledClip();
            GUILayout.EndHorizontal();

            DrawDevicePicker();

            if (_isRecording)
                GUILayout.Label($"recording... position={_lastPosition} elapsed={Time.realtimeSinceStartup - _recordStartedAt:0.0}s");

            // Shows the trimmed log tail collected by OnLog.
            foreach (var line in _log) GUILayout.Label(line);

            GUILayout.EndArea();
        }
    }
}
