namespace TelriRix.Application.Configuration;

/// <summary>Section "Qdrant": the vector database of the cloud's verse search.</summary>
public class QdrantOptions
{
    public string? Url { get; set; }
    public string CollectionName { get; set; } = "bible-verses";
}

/// <summary>Section "OpenRouter": the LLM gateway and the models tried in order.</summary>
public class OpenRouterOptions
{
    public string? ApiKey { get; set; }
    public string? ChatModel { get; set; }
    public string? ChatFallbackModel { get; set; }
    public int ChatRetryCount { get; set; } = 1;
    public string? LyricsModel { get; set; }
    public string? QuoteRefinementModel { get; set; }
    public string? QuoteRefinementFallbackModel { get; set; }
    public string EmbeddingModel { get; set; } = "openai/text-embedding-3-small";
    public int EmbeddingDimension { get; set; } = 1536;
}

/// <summary>Section "AssemblyAI": the streaming speech service and its turn detection.</summary>
public class AssemblyAiOptions
{
    public string ApiKey { get; set; } = string.Empty;
    public int TokenExpirySeconds { get; set; } = 600;
    public int SampleRate { get; set; } = 16000;
    public string SpeechModel { get; set; } = string.Empty;
    public string Encoding { get; set; } = "pcm_s16le";
    public double EndOfTurnConfidenceThreshold { get; set; } = 0.7;
    public double VadThreshold { get; set; } = 0.4;
    public int MinTurnSilenceMs { get; set; } = 400;
    public int MaxTurnSilenceMs { get; set; } = 1280;
    public string[]? KeytermsPrompt { get; set; }
}

/// <summary>Section "AzureSpeech".</summary>
public class AzureSpeechOptions
{
    public string? Key { get; set; }
    public string? Region { get; set; }
}

/// <summary>API.Bible: the catalogue and text of Bible versions that are not shipped.</summary>
public class ApiBibleOptions
{
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = "https://api.scripture.api.bible";
    public string Language { get; set; } = "eng";
    public string[]? AllowedVersionAbbreviations { get; set; }
}

/// <summary>The JSON Bible API that repairs stored verses with empty text.</summary>
public class BibleApiOptions
{
    public string? BaseUrl { get; set; }
    public string TranslationId { get; set; } = "eng_kjv";
}

/// <summary>Cloudflare R2 (S3) storage of stage background media.</summary>
public class R2Options
{
    public string? ServiceUrl { get; set; }
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }
    public string? Bucket { get; set; }
    public string? BaseUrl { get; set; }
}

/// <summary>How plan limits are enforced and how long a lapsed subscription keeps working.</summary>
public class BillingOptions
{
    public string EnforcementMode { get; set; } = BillingEnforcementModes.Enforce;
    public int GraceDays { get; set; } = 7;
}

public static class BillingEnforcementModes
{
    public const string Enforce = "Enforce";
    public const string Observe = "Observe";
    public const string Off = "Off";

    /// <summary>Unknown, blank or null modes enforce the limits.</summary>
    public static string Normalize(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        foreach (var mode in new[] { Observe, Off })
        {
            if (string.Equals(trimmed, mode, StringComparison.OrdinalIgnoreCase))
                return mode;
        }

        return Enforce;
    }
}
