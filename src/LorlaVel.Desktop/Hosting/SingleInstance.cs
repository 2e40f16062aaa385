/*
 * Lets one process per name be primary: whichever first holds the named mutex. Later processes set
 * the named auto-reset event, which makes the primary's Listen callback run on a thread-pool
 * thread.
 */
namespace LorlaVel.Desktop.Hosting;

internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex mutex;
    private readonly EventWaitHandle activation;
    private RegisteredWaitHandle? registration;
    internal bool IsPrimary { get; }

    internal SingleInstance(string name)
    {
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
        mutex = new Mutex(false, name);
        // A zero timeout tries once without waiting, and a mutex abandoned by an exited owner
        // still counts as acquired.
        try { IsPrimary = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { IsPrimary = true; }
    }

    internal void RequestActivation() => activation.Set();

    internal void Listen(Action activate) => registration = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => activate(), null, Timeout.Infinite, false);

    public void Dispose()
    {
        registration?.Unregister(null);
        activation.Dispose();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
