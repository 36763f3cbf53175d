/*
 * Declares a disposable queue that takes items through Post or SendAsync and registers or
 * unregisters handlers by instance or name.
 */
namespace ElviLor.Enc.Net;

public interface IAsyncBufferedQueue<T> : IDisposable
{
    void RegisterHandler(IItemHandler<T> handler);

    void UnregisterHandler(IItemHandler<T> handler);
    void UnregisterHandler(string name);

    bool Post(T item);
    Task<bool> SendAsync(T item);
}
