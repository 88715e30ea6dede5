using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Biblioteca de músicas/louvores do usuário — CRUD do EP-1.9, compartilhado entre
/// desktop e mobile (mesma base, sem sincronização local separada). Escopo obrigatório
/// em <paramref name="userId"/>: nenhuma operação daqui aceita outro usuário.
/// Este serviço só gerencia o cadastro — não toca no StageState nem no motor de busca.
/// </summary>
public interface ISongLibraryService
{
    /// <summary>
    /// Creates a new song in the given user's library and returns the stored result.
    /// </summary>
    Task<SongDto> SaveAsync(string userId, SongDto song, CancellationToken ct = default);
    Task<List<SongDto>> GetLibraryAsync(string userId, CancellationToken ct = default);
    Task<SongDto?> GetByIdAsync(string userId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Update and delete act only within the user's own library, even when the id is valid.
    /// </summary>
    Task UpdateAsync(string userId, Guid id, SongDto song, CancellationToken ct = default);
    Task DeleteAsync(string userId, Guid id, CancellationToken ct = default);
}
