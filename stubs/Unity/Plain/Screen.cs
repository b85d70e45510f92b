// Stand-in for the Unity engine: screen, display, cursor and quality settings hold values (a 1920x1080 window); screenshots are blank black PNGs; SystemInfo reads this machine.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class Screen
    {
        static int _width = 1920, _height = 1080;
        static FullScreenMode _mode = FullScreenMode.FullScreenWindow;

        public static int width => _width;
        public static int height => _height;
        /// <summary>
        /// This is fixed at 96. Unity reports the display's actual dpi, or 0 when it cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0f, 0f, _width, _height);
        public static Resolution currentResolution => new Resolution { width = Display.main.systemWidth, height = Display.main.systemHeight };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            // The change applies at once, so width and height report the new size before this
            // returns. Unity switches resolution only when the current frame has finished. Sizes
            // of zero or less are ignored here.
            _width = width; _height = height; _mode = fullscreenMode;
        }
    }

    public sealed class Display
    {
        Display() { }
        public static Display main { get; } = new Display();
        /// <summary>
        /// These are fixed values. Unity's Display reports the native resolution of the attached
        /// monitor.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class ScreenCapture
    {
        // Writes at once a black PNG the size of the screen times superSize.
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            if (superSize < 1) superSize = 1;
            // Unity captures the rendered frame and writes the file only after that frame
            // finishes. Here the file exists on return unless the write failed, and a failure is
            // logged rather than thrown.
            try { File.WriteAllBytes(filename, PlainPng.Black(Screen.width * superSize, Screen.height * superSize)); }
            catch (Exception e) { Debug.LogError("ScreenCapture.CaptureScreenshot failed for " + filename + ": " + e.Message); }
        }
    }

    internal static class PlainPng
    {
        // 8-bit RGB, every row filter 0 and all zero.
        internal static byte[] Black(int width, int height)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 2;
            WriteChunk(png, "IHDR", header);
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++) z.Write(row);
            }
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBigEndian(len, 0, (uint)data.Length);
            s.Write(len);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes);
            s.Write(data);
            uint crc = PlainCrc32.Update(PlainCrc32.Update(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            var crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc);
            s.Write(crcBytes);
        }

        static void WriteBigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }

    // CRC-32 (IEEE, as PNG and zip use it).
    internal static class PlainCrc32
    {
        static readonly uint[] Table = MakeTable();

        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        internal static uint Update(uint crc, byte[] data)
        {
            foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        internal static int Hash(string text) => unchecked((int)(Update(0xFFFFFFFFu, Encoding.UTF8.GetBytes(text ?? "")) ^ 0xFFFFFFFFu));
    }

    public static class SystemInfo
    {
        static readonly Lazy<string> Model = new Lazy<string>(() =>
        {
            var product = ReadFirstLine("/sys/class/dmi/id/product_name");
            var vendor = ReadFirstLine("/sys/class/dmi/id/sys_vendor");
            if (!string.IsNullOrEmpty(product)) return string.IsNullOrEmpty(vendor) ? product : product + " (" + vendor + ")";
            return Environment.MachineName;
        });

        static readonly Lazy<string> Processor = new Lazy<string>(() =>
        {
            try
            {
                if (File.Exists("/proc/cpuinfo"))
                    foreach (var line in File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name", StringComparison.Ordinal) && line.Contains(':'))
                            return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (Exception) { }
            return RuntimeInformation.ProcessArchitecture.ToString();
        });

        static readonly Lazy<int> MemoryMb = new Lazy<int>(() =>
        {
            try
            {
                if (File.Exists("/proc/meminfo"))
                    foreach (var line in File.ReadLines("/proc/meminfo"))
                        if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                        {
                            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2 && long.TryParse(parts[1], out var kb)) return (int)(kb / 1024);
                        }
            }
            catch (Exception) { }
            return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        });

        public static string deviceModel => Model.Value;
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => Processor.Value;
        public static int systemMemorySize => MemoryMb.Value;
        // No graphics device: the values Unity reports when it runs with the null renderer.
        public static string graphicsDeviceName => "Null Device";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;

        static string ReadFirstLine(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (Exception) { return null; }
        }
    }
}
