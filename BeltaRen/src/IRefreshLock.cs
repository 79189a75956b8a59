using System;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaRen;

/// <summary>Guards refresh-token rotation across threads and processes.</summary>
public interface IRefreshLock
{
    /// <summary>Acquires the shared lock; disposing the result releases it.</summary>
    Task<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
