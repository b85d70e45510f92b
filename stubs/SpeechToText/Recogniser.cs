// Part of the speech-to-text stand-in, shared with stubs/TextToSpeech (which answers ElevenLabs' speech-to-text on the
// one ElevenLabs host): the audio goes through sox to 16 kHz mono 16-bit and then to Debian's pocketsphinx_continuous
// with a JSGF grammar accepting any sequence of the given vocabulary's words that the pocketsphinx dictionary holds.
// Settings (environment): LANMERA_STT_POCKETSPHINX (/usr/bin/pocketsphinx_continuous), LANMERA_STT_SOX (/usr/bin/sox),
// LANMERA_STT_HMM (/usr/share/pocketsphinx/model/en-us/en-us), LANMERA_STT_DICT
// (/usr/share/pocketsphinx/model/en-us/cmudict-en-us.dict).
using System.Diagnostics;
using System.Text.RegularExpressions;

static class Recogniser
{
    static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    static readonly string pocketsphinx = Setting("LANMERA_STT_POCKETSPHINX", "/usr/bin/pocketsphinx_continuous");
    static readonly string sox = Setting("LANMERA_STT_SOX", "/usr/bin/sox");
    static readonly string hmm = Setting("LANMERA_STT_HMM", "/usr/share/pocketsphinx/model/en-us/en-us");
    static readonly string dictPath = Setting("LANMERA_STT_DICT", "/usr/share/pocketsphinx/model/en-us/cmudict-en-us.dict");
    // The dictionary's headwords, without the "(2)" marks of alternate pronunciations.
    public static readonly HashSet<string> Dictionary = File.ReadLines(dictPath).Select(line => line.Split(' ', 2)[0].Split('(')[0]).ToHashSet();

    // WAV bytes when rawRate is null, else little-endian 16-bit mono PCM at rawRate. Null when sox cannot read the audio.
    public static async Task<string> Recognise(byte[] audio, int? rawRate, string vocabulary)
    {
        // First spelling seen in the request for each dictionary word, so names come back as the game spells them.
        var words = new Dictionary<string, string>();
        foreach (Match match in Regex.Matches(vocabulary ?? "", @"[A-Za-z]+(?:'[A-Za-z]+)*"))
            if (Dictionary.Contains(match.Value.ToLowerInvariant())) words.TryAdd(match.Value.ToLowerInvariant(), match.Value);
        var folder = Directory.CreateTempSubdirectory("lanmera-stt-");
        try
        {
            string source = Path.Combine(folder.FullName, rawRate == null ? "in.wav" : "in.raw");
            string wav = Path.Combine(folder.FullName, "16k.wav");
            await File.WriteAllBytesAsync(source, audio);
            var soxArgs = rawRate is int rate ? new List<string> { "-D", "-t", "raw", "-r", rate.ToString(), "-e", "signed-integer", "-b", "16", "-c", "1", "-L" } : new List<string> { "-D" };
            soxArgs.AddRange([source, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", wav]);
            var (soxExit, _, soxError) = await Run(sox, soxArgs);
            if (soxExit != 0)
            {
                Console.WriteLine($"[stt] sox failed: {soxError.Trim()}");
                return null;
            }
            if (words.Count == 0)
            {
                Console.WriteLine("[stt] the prompt held no dictionary words: recognised \"\"");
                return "";
            }
            string grammar = Path.Combine(folder.FullName, "prompt.gram");
            await File.WriteAllTextAsync(grammar, $"#JSGF V1.0;\ngrammar prompt;\npublic <utterance> = ( {string.Join(" | ", words.Keys)} )+ ;\n");
            var (exit, output, error) = await Run(pocketsphinx, ["-infile", wav, "-hmm", hmm, "-dict", dictPath, "-jsgf", grammar, "-logfn", "/dev/null"]);
            if (exit != 0) throw new InvalidOperationException($"pocketsphinx exited {exit}: {error.Trim()}");
            string text = string.Join(" ", output.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(w => words.GetValueOrDefault(w, w)));
            Console.WriteLine($"[stt] grammar of {words.Count} words: recognised \"{text}\"");
            return text;
        }
        finally { folder.Delete(true); }
    }

    static async Task<(int Exit, string Output, string Error)> Run(string program, List<string> arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        arguments.ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }
}
