/*
 * Decides how the voice system uses local development files. DevelopmentFiles.Current always
 * yields the native implementation, which starts a console mirror and attaches a line-based
 * command file, both in one Logs directory. The other implementation ignores both calls.
 * StartConsoleMirror can be called more than once, because a repeated configuration is tolerated
 * and Start still runs.
 */
using System;
using System.IO;
using UnityEngine;
using VoiceEngine.Commands;
using VoiceEngine.DevLoop;

namespace Lanmera.Voice
{
    /// <summary>
    /// Assembly boundary for debug-only local-file support.
    /// </summary>
    public interface IDevelopmentFiles
    {
        void StartConsoleMirror();
        void AttachCommands(VoiceCommandEngine engine);
    }

    /// <summary>
    /// No-op implementation. Deliberately ignores engine requests.
    /// </summary>
    public sealed class NoDevelopmentFiles : IDevelopmentFiles
    {
        public void StartConsoleMirror() { }
        public void AttachCommands(VoiceCommandEngine engine) { }
    }

    /// <summary>
    /// Desktop/editor development files, kept under a Logs directory.
    /// </summary>
    public sealed class NativeDevelopmentFiles : IDevelopmentFiles
    {
        /// <summary>
        /// In the editor this is a Logs folder beside the project's Assets folder, with GetFullPath
        /// collapsing the ".."; in a player build it sits under the persistent data path.
        /// </summary>
        private static string LogsDirectory
        {
            get
            {
                if (!Application.isEditor)
                {
                    return Path.Combine(Application.persistentDataPath, "Logs");
                }

                return Path.GetFullPath(
                    Path.Combine(Application.dataPath, "..", "Logs"));
            }
        }

        public void StartConsoleMirror()
        {
            try
            {
                ConsoleMirror.Configure(
                    LogsDirectory,
                    "uncle-lanmera-console.log");
            }
            catch (InvalidOperationException)
            {
                // The mirror has already been configured.
            }

            ConsoleMirror.Start();
        }

        public void AttachCommands(VoiceCommandEngine engine)
        {
            if (engine == null)
            {
                throw new ArgumentNullException(nameof(engine));
            }

            // The command file is kept in the same Logs directory as the console log, and the text
            // argument goes to the channel with it.
            engine.AttachCommandFile(new LineFileChannel(
                Path.Combine(LogsDirectory, "uncle-lanmera-commands.txt"),
                "Append one chief utterance per line."));
        }
    }

    /// <summary>
    /// The development-file capability in use.
    /// </summary>
    public static class DevelopmentFiles
    {
        public static IDevelopmentFiles Current { get; } =
            new NativeDevelopmentFiles();
    }
}
