using System.Threading;
using System.Threading.Tasks;

namespace BeltaRen;

/// <summary>Holds the session: hosts may share it across instances and processes.</summary>
public interface ITokenStore
{
    /// <summary>The session currently stored, or null when none exists.</summary>
    Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists the session, replacing whatever was there.</summary>
    Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default);

    /// <summary>Removes any stored session.</summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
