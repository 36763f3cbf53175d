/*
 * Test doubles for the transport and channel layers. TestTransport derives from AbstractTransport
 * and records buffers rather than moving bytes: it logs every created and sent buffer, counts
 * scheduled writes and closes, and exposes protected base members so tests can drive receive,
 * read-pool and state paths directly. ChannelParts builds IChannel, IChannelPipeline and
 * IEventLoop proxies that share one Host. Through the Host, setting a transport attaches the
 * channel, and pipeline Fire calls are recorded together with whether they ran inside Execute.
 * ListLoggerFactory keeps every log entry for assertions, and Until polls a condition until it
 * holds.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ElviLor.Enc.Net.Tests;

/// <summary>
/// 테스트에서 파생한 전송체: 보낸 버퍼를 기록하고, 연결 시 실제 전송체처럼 Open/Active 상태가 된다.
/// </summary>
public class TestTransport : AbstractTransport<TestTransport>
{
    /// <summary>
    /// Copies of each sent buffer's written bytes, in send order, taken before OnSend runs.
    /// </summary>
    public readonly List<byte[]> Sent = new();
    public readonly List<IReadOnlyRentedBuffer<byte>> Created = new();
    public Func<IReadOnlyRentedBuffer<byte>, Task>? OnSend;
    /// <summary>
    /// Its return value becomes ScheduledWrite's result. The default of true lets every write go
    /// through.
    /// </summary>
    public Func<IEventArg, bool> OnScheduledWrite = _ => true;
    public int DoCloseCount;
    public int ScheduledWriteCount;
    public readonly List<int> ScheduledReads = new();

    public void Connect()
    {
        // The state is set before FireActive so that anything reacting to the active event already
        // sees an Open and Active transport.
        SetState(TransportState.Open | TransportState.Active);
        FireActive();
    }

    /// <summary>
    /// The bytes are wrapped in a rented buffer and queued on the receive channel. False means the
    /// channel refused the write.
    /// </summary>
    public bool Receive(params byte[] bytes) => ReceiveChannel.Writer.TryWrite(RentedBuffer.Create(bytes));

    public bool Receive(IReadOnlyRentedBuffer<byte> buffer) => ReceiveChannel.Writer.TryWrite(buffer);

    public void RaiseDataReceived(object message) => FireDataReceived(message);

    public EventArgsPool ReadPool { get => ReadOperationPool; set => ReadOperationPool = value; }

    public TEventArgs PrepareRead<TEventArgs>(int size, Func<TEventArgs> factory) where TEventArgs : class, IEventArg
        => PrepareReadOperation(size, factory);

    public void ReturnRead(IEventArg operation) => ReturnReadOperation(operation);

    public bool TryWrite(IEventArg operation) => DoWrite(operation);

    public void ClearState(TransportState state) => ResetState(state);

    public CancellationToken CancellationToken => Cancellation.Token;

    /// <summary>
    /// Each call is recorded under a lock because sends can run on other threads while a test reads
    /// the list.
    /// </summary>
    protected override async Task SendBufferAsync(IReadOnlyRentedBuffer<byte> buf)
    {
        lock (Sent) Sent.Add(buf.WrittenSpan.ToArray());
        if (OnSend is not null) await OnSend(buf);
    }

    protected override IReadOnlyRentedBuffer<byte> CreateSendBuffer(ReadOnlyMemory<byte> message)
    {
        var buffer = base.CreateSendBuffer(message);
        lock (Created) Created.Add(buffer);
        return buffer;
    }

    protected override void ScheduledRead(int bufferSize = 4096)
    {
        lock (ScheduledReads) ScheduledReads.Add(bufferSize);
    }

    protected override bool ScheduledWrite(IEventArg obj)
    {
        Interlocked.Increment(ref ScheduledWriteCount);
        return OnScheduledWrite(obj);
    }

    protected override void DoClose() => Interlocked.Increment(ref DoCloseCount);

    /// <summary>
    /// Polls every 5 ms. Throws TimeoutException if the condition is still false after about 10
    /// seconds, so a stuck condition fails the test instead of hanging it.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("조건이 시간 안에 충족되지 않았습니다.");
            await Task.Delay(5);
        }
    }
}

/// <summary>송신 채널을 용량 1로 묶은 전송체.</summary>
public sealed class BoundedTestTransport : TestTransport
{
    /// <summary>
    /// With capacity 1, a second buffer cannot be queued until the first one is taken, which lets
    /// tests observe back-pressure.
    /// </summary>
    protected override Channel<IReadOnlyRentedBuffer<byte>> CreateSendChannel() => System.Threading.Channels.Channel.CreateBounded<IReadOnlyRentedBuffer<byte>>(1);
}

/// <summary>풀과 읽기 작업 테스트용 IEventArg.</summary>
public class TestEventArg : IEventArg
{
    public object UserToken { get; set; } = null!;
    public Memory<byte> Buffer;
    /// <summary>
    /// Counters that let tests check how often Complete and Reset were called.
    /// </summary>
    public int Completed, Resets;
    /// <summary>
    /// Completed when Dispose is called. Continuations run asynchronously, so code awaiting
    /// disposal does not run inline inside Dispose.
    /// </summary>
    public readonly TaskCompletionSource Disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskCompletionSource<bool> InitializeTaskCompletionSource() => new();
    public void SetBuffer(Memory<byte> memory) => Buffer = memory;
    public void Complete() => Completed++;
    public void Validate() { }
    public void Reset() => Resets++;
    public void Dispose() => Disposed.TrySetResult();
}

public sealed class OtherEventArg : TestEventArg;

/// <summary>
/// 호출 프로그램이 건네는 채널, 파이프라인, 이벤트 루프의 테스트용 대역(DispatchProxy).
/// 채널은 Transport가 설정될 때 ITransportInternal로 자신을 연결하고, 이벤트 루프는 Execute에서 액션을 바로 실행한다.
/// </summary>
public class ChannelParts : DispatchProxy
{
    /// <summary>
    /// Per-thread flag that is true only while an Execute action runs on this thread. Fire calls
    /// record it.
    /// </summary>
    [ThreadStatic] private static bool inExecute;
    private Host host = null!;

    public sealed class Host
    {
        public ChannelType Type;
        public ITransport? Transport;
        public int Executes;
        public readonly ConcurrentQueue<(string Name, bool InExecute)> PipelineCalls = new();
        public IChannel Channel = null!;
        public IChannelPipeline Pipeline = null!;
        public IEventLoop EventLoop = null!;
    }

    public static Host Create(ChannelType type = ChannelType.None)
    {
        // All three proxies share this Host, so a change made through one proxy is visible through
        // the others.
        var host = new Host { Type = type };
        host.Channel = Make<IChannel>(host);
        host.Pipeline = Make<IChannelPipeline>(host);
        host.EventLoop = Make<IEventLoop>(host);
        return host;
    }

    private static T Make<T>(Host host) where T : class
    {
        var proxy = DispatchProxy.Create<T, ChannelParts>();
        ((ChannelParts)(object)proxy).host = host;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Calls are dispatched by method name. Any member not matched here throws
        // NotSupportedException, so an unexpected call fails the test.
        switch (method!.Name)
        {
            case "get_ChannelType": return host.Type;
            case "set_ChannelType": host.Type = (ChannelType)args![0]!; return null;
            case "get_Transport": return host.Transport;
            case "set_Transport":
                (host.Transport as ITransportInternal)?.DetachChannel(host.Channel);
                host.Transport = (ITransport?)args![0];
                (host.Transport as ITransportInternal)?.AttachChannel(host.Channel);
                return null;
            case "get_Pipeline": return host.Pipeline;
            case "get_EventLoop": return host.EventLoop;
            // The action runs synchronously on the caller's thread, and the call is counted in
            // Executes.
            case "Execute" when args![0] is Action action:
                Interlocked.Increment(ref host.Executes);
                inExecute = true;
                try { action(); } finally { inExecute = false; }
                return null;
            case var name when name.StartsWith("Fire"):
                host.PipelineCalls.Enqueue((name, inExecute));
                // Returns this proxy, so callers that chain Fire calls get back an object they can
                // keep calling.
                return this;
            default: throw new NotSupportedException(method.Name);
        }
    }
}

/// <summary>카테고리별로 로그를 모으는 테스트용 로거 팩토리.</summary>
public sealed class ListLoggerFactory : ILoggerFactory
{
    public readonly ConcurrentQueue<(string Category, LogLevel Level, string Message, Exception? Exception)> Entries = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);
    public void AddProvider(ILoggerProvider provider) { }
    public void Dispose() { }

    private sealed class Logger(ListLoggerFactory owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not tracked, and every level is enabled. The message is formatted when the
        /// entry is logged.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => owner.Entries.Enqueue((category, logLevel, formatter(state, exception), exception));
    }
}
