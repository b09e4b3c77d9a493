namespace MemClean.Core;

/// <summary>
/// Contract for registering configured apps to launch at user sign-in, keyed by app key.
/// </summary>
public interface IStartupRegistrationStore
{
    /// <param name="appKey">The configured app's key.</param>
    bool IsRegistered(string appKey);

    /// <param name="appKey">The configured app's key.</param>
    void Register(string appKey, string commandLine);

    /// <param name="appKey">The configured app's key.</param>
    void Unregister(string appKey);
}
