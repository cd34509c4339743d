using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WELSAVAN.Core.API.Services.ActionStats;

public interface IActionStatsRepository
{
    /// <summary>Persists the snapshots; returns the action names that could not be saved.</summary>
    Task<IReadOnlyList<string>> SaveAsync(IReadOnlyCollection<ActionStatsSnapshot> snapshots, double decayFactor, CancellationToken cancellationToken);

    /// <summary>
    /// Baselines come back keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, ActionBaseline>> LoadBaselinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Writes one alert per call.
    /// </summary>
    Task WriteLogAsync(ActionStatsAlert alert, CancellationToken cancellationToken);
}
