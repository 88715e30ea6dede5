using TelriRix.Application.Scripture;

namespace TelriRix.Application.Interfaces;

public interface IScriptureDetectionService
{
    /// <summary>
    /// The optional stageReference gives the reference currently on stage as context for detection.
    /// </summary>
    IReadOnlyList<ParsedReference> DetectReferences(string text, string? stageReference = null);
    
    /// <summary>
    /// Processa um texto e retorna TODAS as referências bíblicas encontradas.
    /// </summary>
    IReadOnlyList<ParsedReference> GetReferencesForInput(string text, bool collapseRangeToFirstVerse = false);

    /// <summary>
    /// Tenta converter uma entrada manual (ex: "mateus 5 1") em uma referência bíblica.
    /// </summary>
    ParsedReference ParseDirectInput(string input);

    /// <summary>
    /// Clears the references detected so far, for example between passages.
    /// </summary>
    void ClearDetectedReferences();

    // Gerenciamento de Contexto (Capítulo Atual)
    bool HasActiveContext { get; }
    string? ActiveContextLabel { get; }
    /// <summary>
    /// Sets the active book and chapter so later chapter-less inputs can resolve against them.
    /// </summary>
    void SetContext(string bookId, int chapter);
    
    // Novo método para detecção de livro isolado
    BibleBookInfo? TryDetectStandaloneBook(string text);

    (bool HasPotentialScripture, double Confidence) DetectPotentialScripture(string text);
}
