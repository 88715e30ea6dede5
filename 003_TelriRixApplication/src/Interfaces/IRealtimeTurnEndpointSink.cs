/*
 * Lets a caller force a turn endpoint on demand, with optional cancellation.
 */
using System.Threading.Tasks;

namespace TelriRix.Application.Interfaces;

public interface IRealtimeTurnEndpointSink
{
    Task ForceEndpointAsync(CancellationToken cancellationToken = default);
}
