namespace BeltaRen.Desktop;

/// <summary>Creates a <see cref="BeltaRenClient"/> with the desktop defaults.</summary>
public static class BeltaRenDesktop
{
    /// <summary>
    /// Options start from <paramref name="issuer"/> and <paramref name="clientId"/>, then
    /// <paramref name="configure"/> runs on the calling thread. Unless it set them, the session goes
    /// to the OS default store for <paramref name="appId"/> and refreshes are serialised by a lock
    /// file in the same directory.
    /// </summary>
    public static BeltaRenClient CreateClient(string issuer, string clientId, string appId, Action<BeltaRenOptions>? configure = null)
    {
        var options = new BeltaRenOptions { Issuer = issuer, ClientId = clientId };
        configure?.Invoke(options);
        options.TokenStore ??= DesktopTokenStore.CreateDefault(appId, options.Logger);
        options.RefreshLock ??= new FileRefreshLock(Path.Combine(DesktopTokenStore.GetDataDirectory(appId), "refresh.lock"));
        return new BeltaRenClient(options);
    }
}
