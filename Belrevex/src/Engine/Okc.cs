/*
 * Defines the contracts for fiscal sale drivers. Every driver runs a cancellable sale. A driver
 * that also implements the resumable contract can continue or cancel a suspended sale.
 */
using System.Threading;

namespace Belrevex.Engine
{
    public interface IOkcDriver39
    {
        string Id { get; }
        bool Ready { get; }
        OkcResult39 Sale(OkcRequest39 r, OkcConfig39 cfg, CancellationToken ct);
    }

    // Kesinti sonrası askıda satış devamı.
    public interface IOkcResumable39
    {
        OkcResult39 Resume(OkcRequest39 r, string docId, OkcConfig39 cfg, CancellationToken ct);
        /// <summary>
        /// The return value says whether the abort succeeded, and the outcome text comes back
        /// through message.
        /// </summary>
        bool Abort(string txId, string docId, OkcConfig39 cfg, out string message);
    }
}
