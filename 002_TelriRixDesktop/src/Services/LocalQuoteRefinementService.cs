/*
 * Produces a cleaned-up title and quote from a transcript by running a local llama.cpp
 * command-line program as a child process and reading JSON from its output. RefineAsync checks the
 * input and the Enabled flag, finds the executable and the model file, builds the argument list
 * and runs the process under a clamped timeout linked to the caller's token. It then looks for a
 * JSON object in stdout, then stderr, then both together. Failures while running the process,
 * including cancellation by the caller, are logged and yield null instead of an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Offline quote refinement via a bundled/local llama.cpp instruct model.
/// Runs llama.cpp in a subprocess so no C FFI bindings are needed in .NET.
/// </summary>
public sealed class LocalQuoteRefinementService : IQuoteRefinementService
{
    /// <summary>
    /// Passed through --json-schema so that the output is an object with exactly two string fields,
    /// title and text.
    /// </summary>
    private const string JsonSchema = """
    {"type":"object","properties":{"title":{"type":"string"},"text":{"type":"string"}},"required":["title","text"],"additionalProperties":false}
    """;

    /// <summary>
    /// The example line's "Concise quote title" contains "quote title", so if the model echoes it
    /// back, IsInstructionLikeTitle rejects it and a title is built from the text.
    /// </summary>
    private const string RefinementPrompt = """
    Refine this transcript into a clean, shareable quote. Fix grammar and punctuation, remove filler words (um, uh, like), and incomplete fragments. Keep the speaker's meaning and tone.

    CRITICAL: Do NOT add, invent, or embellish content. Only refine what is in the transcript.

    Make the quote assertive and declarative. Strip soft openings such as "So", "Well", "I think", "You know", "Basically", "Actually", and similar hedges. Start directly with the core statement.

    The content is often from sermons, Bible readings, or faith-related discussions. Correct common biblical terms when speech-to-text errors are likely (e.g., "faith" not "fate", "grace" not "grease", "Lord" not "lord" when referring to God).

    Create a real, concise title from the quote text. Never copy placeholder text from these instructions.

    Respond with ONLY valid JSON in this exact structure, no other text:
    {"title":"Concise quote title","text":"Refined quote text"}
    """;

    /// <summary>
    /// Taken once in the constructor and read on every call.
    /// </summary>
    private readonly LocalQuoteRefinementOptions _options;
    private readonly ILogger<LocalQuoteRefinementService> _logger;

    public LocalQuoteRefinementService(
        IOptions<LocalQuoteRefinementOptions> options,
        ILogger<LocalQuoteRefinementService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns null if the service is disabled, the input is blank, the executable or model is
    /// missing, the process fails or times out, or no usable JSON comes back.
    /// </summary>
    public async Task<(string Title, string Text)?> RefineAsync(
        string transcriptText,
        CancellationToken ct = default)
    {
        // Checked before any file probing, so a disabled service does no disk or PATH lookups.
        if (string.IsNullOrWhiteSpace(transcriptText) || !_options.Enabled)
            return null;

        var cli = ResolveCliPath();
        if (cli is null)
        {
            _logger.LogInformation("[LocalQuoteRefinement] llama.cpp cli not found; local refinement unavailable");
            return null;
        }

        var model = ResolveModelPath();
        if (model is null)
        {
            _logger.LogInformation("[LocalQuoteRefinement] local model not found; local refinement unavailable");
            return null;
        }

        var prompt = $"{RefinementPrompt}\n\nTranscript:\n{transcriptText.Trim()}";
        // The timeout is bounded to 5–180 seconds: a setting of 2 becomes 5, 300 becomes 180, and
        // 30 stays 30.
        using var timeoutCts = new CancellationTokenSource(
            TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 5, 180)));
        // Cancels when either the caller cancels or the timeout elapses.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            // Both streams are redirected so they can be parsed, and UseShellExecute must be false
            // for redirection to work.
            var startInfo = new ProcessStartInfo
            {
                FileName = cli,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each item as its own argument, so the multi-line prompt and the
            // schema need no manual quoting or escaping.
            foreach (var arg in BuildArguments(cli, model, prompt))
                startInfo.ArgumentList.Add(arg);

            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                _logger.LogWarning("[LocalQuoteRefinement] failed to start llama.cpp process");
                return null;
            }

            // On timeout or cancellation, kills the process and its children. Errors are swallowed
            // because the process may exit between the check and the kill. The registration is
            // removed when the method leaves this scope.
            using var _ = linkedCts.Token.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch { }
            });

            // Both streams start draining before the wait, so a full pipe on either one cannot
            // stall the child while the parent waits for it to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // Throws OperationCanceledException if the linked token fires; the catch blocks below
            // handle it.
            await process.WaitForExitAsync(linkedCts.Token);
            var output = await outputTask;
            var error = await errorTask;

            if (process.ExitCode != 0)
            {
                // Only the first 700 characters of stderr are logged.
                _logger.LogWarning("[LocalQuoteRefinement] llama.cpp exited with code {ExitCode}: {Error}",
                    process.ExitCode, Truncate(error, 700));
                return null;
            }

            // Try stdout first, then stderr — llama.cpp may write JSON to either.
            var result = ParseJsonResponse(output);
            if (result is not null) return result;
            result = ParseJsonResponse(error);
            if (result is not null) return result;
            // Joining both streams covers an object split across them, because the parser takes
            // the span from the first '{' to the last '}'.
            result = ParseJsonResponse((output + "\n" + error).Trim());
            if (result is not null) return result;

            _logger.LogWarning("[LocalQuoteRefinement] llama.cpp returned unparseable payload");
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("[LocalQuoteRefinement] llama.cpp refinement timed out");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LocalQuoteRefinement] llama.cpp refinement failed");
            return null;
        }
    }

    /// <summary>
    /// Each flag comes right before its value, and the prompt comes last.
    /// </summary>
    private IEnumerable<string> BuildArguments(string cliPath, string modelPath, string prompt)
    {
        yield return "-m";
        yield return modelPath;
        yield return "--ctx-size";
        // Context is bounded to 512–8192 tokens, and the output length (-n) to 64–600; for
        // example, MaxTokens 1000 becomes 600.
        yield return Math.Clamp(_options.ContextTokens, 512, 8192).ToString();
        yield return "-n";
        yield return Math.Clamp(_options.MaxTokens, 64, 600).ToString();
        yield return "--temp";
        // Formatted with the invariant culture and at most three decimals, so 0.7 gives "0.7"
        // rather than "0,7" under comma-decimal locales, and 0.12345 gives "0.123".
        yield return Math.Clamp(_options.Temperature, 0.0, 1.0).ToString("0.###",
            System.Globalization.CultureInfo.InvariantCulture);
        yield return "--top-p";
        yield return "0.9";

        // Zero or negative Threads leaves the flag out.
        if (_options.Threads > 0)
        {
            yield return "--threads";
            yield return _options.Threads.ToString();
        }

        // Zero is passed as-is; only a negative value leaves the flag out.
        if (_options.GpuLayers >= 0)
        {
            yield return "--n-gpu-layers";
            yield return _options.GpuLayers.ToString();
        }

        yield return "--no-display-prompt";
        yield return "--simple-io";
        yield return "--no-warmup";

        // A llama-completion binary gets --no-conversation; any other name, such as llama-cli or
        // main, gets --single-turn.
        var cliName = Path.GetFileNameWithoutExtension(cliPath)?.ToLowerInvariant() ?? string.Empty;
        if (cliName.Contains("completion", StringComparison.Ordinal))
            yield return "--no-conversation";
        else
            yield return "--single-turn";

        yield return "--json-schema";
        yield return JsonSchema;

        yield return "-p";
        yield return prompt;
    }

    /// <summary>
    /// Search order: the configured CliPath if that file exists, then each candidate name in three
    /// bundled folders under the app directory, then each PATH directory. A configured path that
    /// does not exist falls through to the search.
    /// </summary>
    private string? ResolveCliPath()
    {
        if (!string.IsNullOrWhiteSpace(_options.CliPath))
        {
            var p = ExpandPath(_options.CliPath);
            if (File.Exists(p)) return p;
        }

        // Windows candidates carry the .exe extension.
        var names = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new[] { "llama-completion.exe", "llama-cli.exe", "main.exe" }
            : new[] { "llama-completion", "llama-cli", "main" };

        var baseDir = AppContext.BaseDirectory;
        foreach (var dir in new[]
        {
            Path.Combine(baseDir, "RuntimeAssets", "LlamaCpp"),
            Path.Combine(baseDir, "RuntimeAssets", "llama.cpp"),
            Path.Combine(baseDir, "llama")
        })
        {
            foreach (var name in names)
            {
                var c = Path.Combine(dir, name);
                if (File.Exists(c)) return c;
            }
        }

        var path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(path))
        {
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                foreach (var name in names)
                {
                    var c = Path.Combine(dir, name);
                    if (File.Exists(c)) return c;
                }
        }

        return null;
    }

    /// <summary>
    /// Without a configured ModelPath, no search is made and null is returned.
    /// </summary>
    private string? ResolveModelPath()
    {
        if (string.IsNullOrWhiteSpace(_options.ModelPath)) return null;
        var p = ExpandPath(_options.ModelPath);
        // A rooted existing path wins outright; otherwise relative locations and the bare file
        // name are tried under the app, bundled model folders and ~/.telririx/models.
        if (Path.IsPathRooted(p) && File.Exists(p)) return p;

        var fileName = Path.GetFileName(p);
        var baseDir = AppContext.BaseDirectory;
        // Returns the first candidate that exists, in list order, or null. For example,
        // "models/q.gguf" is tried relative to the working directory, then under the app
        // directory, then as q.gguf in the bundled Models folder, the app's models folder and
        // ~/.telririx/models.
        return new[]
        {
            p,
            Path.Combine(baseDir, p),
            Path.Combine(baseDir, "RuntimeAssets", "LlamaCpp", "Models", fileName),
            Path.Combine(baseDir, "models", fileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".telririx", "models", fileName)
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Environment variables are expanded first; then a leading "~" becomes the user profile, so
    /// "~/m/x.gguf" resolves to the profile's m/x.gguf.
    /// </summary>
    private static string ExpandPath(string value)
    {
        var expanded = Environment.ExpandEnvironmentVariables(value);
        if (expanded.StartsWith("~", StringComparison.Ordinal))
            expanded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                expanded[1..].TrimStart('/', '\\'));
        return expanded;
    }

    /// <summary>
    /// Null or blank values come back unchanged; a 1000-character string becomes its first 700
    /// characters plus "...".
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= max) return value;
        return value[..max] + "...";
    }

    /// <summary>
    /// Slices from the first '{' to the last '}', so log lines or prose around the object are
    /// ignored. Any parse error, or a missing or blank "text", gives null.
    /// </summary>
    private static (string Title, string Text)? ParseJsonResponse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var json = raw.Trim();
            var start = json.IndexOf('{');
            var end   = json.LastIndexOf('}');
            if (start < 0 || end <= start) return null;
            json = json[start..(end + 1)];
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var title = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString()?.Trim() : null;
            var text  = root.TryGetProperty("text",  out var textEl)  ? textEl.GetString()?.Trim() : null;
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Small local instruct models often echo instruction text verbatim into the title.
            // In that case, derive a grounded title from the refined quote text itself.
            if (IsInstructionLikeTitle(title)) title = null;
            title ??= BuildFallbackTitle(text);
            return (title, text);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A blank title counts as instruction-like, so it also triggers the fallback. Matching is on
    /// lowercase substrings.
    /// </summary>
    private static bool IsInstructionLikeTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return true;
        var normalized = title.Trim().ToLowerInvariant();
        return normalized.Contains("short title")
            || normalized.Contains("3-8 words")
            || normalized.Contains("3 to 8 words")
            || normalized.Contains("quote title")
            || normalized.Contains("refined quote")
            || normalized.Contains("title here");
    }

    /// <summary>
    /// Newlines become spaces, the text is split on spaces, surrounding punctuation is trimmed and
    /// the first six words are kept. "Grace is enough, every single day of our lives." gives "Grace
    /// is enough every single day". A result over 60 characters is cut to 57 plus "...".
    /// </summary>
    private static string BuildFallbackTitle(string text)
    {
        var normalized = text.Replace('\n', ' ').Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return "Quote";

        var parts = normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim(',', '.', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']'))
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Take(6)
            .ToArray();

        // Reached when every token was only punctuation, such as "... !!".
        if (parts.Length == 0) return "Quote";

        var title = string.Join(" ", parts);
        return title.Length <= 60 ? title : title[..57] + "...";
    }
}
