namespace Bravera.BrotherAgent;

/// <summary>
/// Keeps a named mutex open for its lifetime. The mutex is never owned, so it neither re-enters for
/// the thread that made it nor has to be released on that thread: the name itself is the lock.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex mutex;

    public SingleInstance(string name)
    {
        mutex = new Mutex(false, name, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            throw new InvalidOperationException("L’agent d’impression Bravera est déjà démarré.");
        }
    }

    public void Dispose() => mutex.Dispose();
}
