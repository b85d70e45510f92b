// Stand-in for the Unity engine: PlayerPrefs kept in PlayerPrefs.json under Application.persistentDataPath (read on first use,
// written by Save and when the application quits).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Calls go through this lock and work from any thread, whereas Unity's PlayerPrefs may
        /// only be called from the main thread.
        /// </summary>
        static readonly object Gate = new object();
        static Dictionary<string, object> _values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                var values = new Dictionary<string, object>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                        {
                            switch (p.Value.Type)
                            {
                                case JTokenType.Integer: values[p.Name] = p.Value.Value<int>(); break;
                                case JTokenType.Float: values[p.Name] = p.Value.Value<float>(); break;
                                case JTokenType.String: values[p.Name] = p.Value.Value<string>(); break;
                            }
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot read " + FilePath + ": " + e.Message); }
                _values = values;
                Application.quitting += Save;
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (Gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (Gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value) { lock (Gate) Values[key] = value; }
        public static void SetString(string key, string value) { lock (Gate) Values[key] = value ?? ""; }

        public static void Save()
        {
            lock (Gate)
            {
                if (_values == null) return;
                var json = new JObject();
                foreach (var p in _values) json[p.Key] = JToken.FromObject(p.Value);
                var path = FilePath;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var temporary = path + ".tmp";
                    File.WriteAllText(temporary, json.ToString(Formatting.Indented));
                    File.Move(temporary, path, overwrite: true);
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot write " + path + ": " + e.Message); }
            }
        }
    }
}
