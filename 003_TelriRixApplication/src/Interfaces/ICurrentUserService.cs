namespace TelriRix.Application.Interfaces;

/// <summary>
/// A null result marks a local or guest session, so callers must handle the case with no user.
/// </summary>
public interface ICurrentUserService
{
    /// <summary>
    /// Retorna o ID do usuário logado, ou null se for uma sessão local/guest.
    /// </summary>
    Task<string?> GetUserIdAsync();
}
