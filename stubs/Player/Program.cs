// The start (stand-in for the Unity player): runs the game assembly's [RuntimeInitializeOnLoadMethod] hooks in Unity's order,
// makes the default scene, then runs frames at about 60 a second, applying the input script read from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandInPlayer
{
    static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;
        static readonly ConcurrentQueue<string> s_Commands = new ConcurrentQueue<string>();
        static double s_WaitUntil;

        static readonly RuntimeInitializeLoadType[] BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        static int Main(string[] args)
        {
            // The engine is loaded on this thread, which becomes the main thread.
            _ = StandInHost.QuitRequested;
            // Hooks are gathered from this one game assembly only, whereas the Unity player also
            // runs [RuntimeInitializeOnLoadMethod] methods found in the build's other assemblies,
            // such as packages.
            var hooks = FindHooks(Assembly.Load(new AssemblyName("Lanmera")));
            foreach (var stage in BeforeScene) RunHooks(hooks, stage);
            StandInHost.LoadDefaultScene();
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);

            new Thread(ReadInput) { IsBackground = true, Name = "stdin" }.Start();

            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!StandInHost.QuitRequested)
            {
                ApplyNextCommand();
                if (StandInHost.QuitRequested) break;
                try { StandInHost.RunFrame(); }
                catch (Exception e) { Debug.LogException(e); }
                next += FrameSeconds;
                double now = clock.Elapsed.TotalSeconds;
                if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
                else if (now - next > 0.25) next = now;
            }
            try { StandInHost.RunQuitting(); }
            catch (Exception e) { Debug.LogException(e); }
            Console.Out.Flush();
            Console.Error.Flush();
            // Ends the threads the game left running, as the player's exit does.
            Environment.Exit(0);
            return 0;
        }

        static List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> FindHooks(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var hooks = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var type in types)
            {
                if (type.ContainsGenericParameters) continue;
                foreach (var method in type.GetMethods(flags))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                    if (attribute == null) continue;
                    if (method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                    {
                        Debug.LogWarning("[player] skipped hook " + type.FullName + "." + method.Name + ": it takes parameters");
                        continue;
                    }
                    hooks.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(attribute.loadType, method));
                }
            }
            return hooks;
        }

        static void RunHooks(List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> hooks, RuntimeInitializeLoadType stage)
        {
            foreach (var hook in hooks)
            {
                if (hook.Key != stage) continue;
                try { hook.Value.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void ReadInput()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) s_Commands.Enqueue(line);
            }
            catch (Exception) { }
        }

        // One command at each frame boundary; after `wait S` none until S seconds of frame time have passed.
        static void ApplyNextCommand()
        {
            if (Time.unscaledTimeAsDouble < s_WaitUntil) return;
            while (s_Commands.TryDequeue(out var line))
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Apply(line); }
                catch (Exception e) { Error("[player] cannot apply '" + line + "': " + e.Message); }
                return;
            }
        }

        static void Apply(string line)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "key" when words.Length == 2:
                    switch (words[0].ToLowerInvariant())
                    {
                        case "down": StandInInput.KeyDown(words[1]); return;
                        case "up": StandInInput.KeyUp(words[1]); return;
                        case "press": StandInInput.KeyPress(words[1]); return;
                    }
                    break;
                case "mouse" when words.Length == 2 && (words[0] == "down" || words[0] == "up"):
                    StandInInput.MouseButton(words[1].ToLowerInvariant(), words[0] == "down");
                    return;
                case "mouse" when words.Length == 3 && words[0] == "move":
                    StandInInput.MouseMove(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                    return;
                case "click" when rest.Length > 0:
                    StandInGui.QueueClick(rest);
                    return;
                case "text" when rest.Contains('='):
                    int eq = rest.IndexOf('=');
                    string value = rest.Substring(eq + 1);
                    StandInGui.QueueText(rest.Substring(0, eq).Trim(), value.StartsWith(" ") ? value.Substring(1) : value);
                    return;
                case "wait" when words.Length == 1:
                    s_WaitUntil = Time.unscaledTimeAsDouble + double.Parse(words[0], CultureInfo.InvariantCulture);
                    return;
                case "screen":
                    var screen = new StringBuilder("--- screen ---\n");
                    foreach (var item in StandInGui.LastScreen) screen.Append(item).Append('\n');
                    screen.Append("--- end ---\n");
                    Console.Out.Write(screen.ToString());
                    Console.Out.Flush();
                    return;
                case "where" when rest.Length > 0:
                    // A name with '/' is a path to Find, as in the engine; an object so named is found by its name.
                    var go = GameObject.Find(rest) ?? Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == rest)?.gameObject;
                    Console.Out.WriteLine(go == null
                        ? rest + " not found"
                        : rest + " position " + Format(go.transform.position) + " facing " + Format(go.transform.forward));
                    Console.Out.Flush();
                    return;
                case "quit":
                    Application.Quit();
                    return;
            }
            Error("[player] unknown command: " + line);
        }

        static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", Round(v.x), Round(v.y), Round(v.z));

        static double Round(float f) => Math.Round(f, 2) + 0.0;

        static void Error(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.Flush();
        }
    }
}
