namespace TelriRix.Application.Interfaces;

public interface IStageSync
{
    /// <summary>
    /// Sends serialized stage items as JSON text over the named channel.
    /// </summary>
    Task SendStageUpdateAsync(string channel, string itemJson);
    Task SendTranscriptAsync(object segment);
    /// <summary>
    /// Join the channel's group first, or StageUpdateReceived will not fire for that channel.
    /// </summary>
    Task JoinStageGroupAsync(string channel);
    
    // Feature: Session Resume — dashboard → telão para carregar estado de uma sessão.
    // Reusa a MESMA conexão SignalR e o MESMO canal já existentes (nenhuma conexão nova).
    Task LoadSessionToDashboardAsync(string channel, string sessionJson);
    
    /// <summary>
    /// Raised with the raw JSON of an incoming stage update.
    /// </summary>
    event Action<string> StageUpdateReceived;
    event Action<string> SessionLoadReceived;
}
