/*
 * Defines an async-disposable client that connects using a config, sends typed requests answered
 * as JSON, and raises an event on disconnect.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CelesteAutoRecord.Core
{
    public interface IObsClient : IAsyncDisposable
    {
        event Action<Exception>? Disconnected;
        Task ConnectAsync(RecorderConfig config, CancellationToken token);
        Task<JsonElement> RequestAsync(string type, object? data = null, CancellationToken cancellationToken = default);
    }

    public interface IObsStopClock
    {
        /// <summary>
        /// Nullable, so callers must handle the case where no stop time exists.
        /// </summary>
        double? StoppingObservedAt { get; }
    }
}
