using ElviLor.Enc.Common;
using Microsoft.Extensions.Logging;
using System;
using System.IO.Pipelines;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// FSM 호환 프로퍼티 State와 전송 상태(TransportState) 연결을 지원하는 전송체 베이스 구현입니다.
/// ※ 채널 파이프라인 전용. 파이프라인 우회 시 FSM 상태 검상 불가.
/// </summary>
/// <remarks>
/// 쓰기 작업은 일반 스레드에서 호출됩니다.
/// </remarks>
public abstract partial class AbstractTransport : DisposableBase, ITransport, ITransportInternal, IClosable, IChannelAssignable
{
    private CompositeDisposable _token = new();
    protected CompositeDisposable Token { get => _token; set => _token = value; }
    private int _state;    // Atomic 변수 참조 만을 원 하는데 이를 get,set 을 할수 있는 property 를 사용하기 위함.

    /// <summary>전송체 상태를 설정하거나 나타냅니다.</summary>
    public TransportState State
    {
        get => (TransportState)Volatile.Read(ref _state);
        set
        {
            int flags = (int)(TransportState.ReadScheduled | TransportState.WriteScheduled);
            int oldState;
            do
            {
                oldState = Volatile.Read(ref _state);
            }
            while (Interlocked.CompareExchange(ref _state, ((int)value & ~flags) | (oldState & flags), oldState) != oldState);
        }
    }

    /// <summary>이 인스턴스가 열림 상태이면 <c>true</c>, 그렇지 않으면 <c>false</c>를 나타냅니다.</summary>
    public virtual bool IsOpen => IsInState(TransportState.Open);

    /// <summary>이 인스턴스가 활성화 상태이면 <c>true</c>, 그렇지 않으면 <c>false</c>를 나타냅니다.</summary>
    public virtual bool IsActive => IsInState(TransportState.Active);

    /// <summary>이 인스턴스가 쓰기 가능 상태이면 <c>true</c>, 그렇지 않으면 <c>false</c>를 나타냅니다.</summary>
    public virtual bool IsWritable => true;


    public virtual ChannelType TransportChannelType => ChannelType.None;
    /// <summary>로그 출력 여부를 지정하거나 가져옵니다.</summary>
    public bool IsLogging { get; set; }

    public bool AutoRead { get; set; } = true;

    public string Key { get; protected set; } = Guid.NewGuid().ToString();

    protected static ILogger CreateLogger(string categoryName)
        => DefaultLoggerFactory.CreateLogger(categoryName);

    /// <summary>현재 실행 중인 로그 인터페이스를 설정합니다.</summary>
    protected ILogger Logger { get; set; }

    private IChannel? _transportChannel;

    protected IChannel? TransportChannel { get => Volatile.Read(ref _transportChannel); set => Volatile.Write(ref _transportChannel, value); }

    public IChannel? Channel => TransportChannel;

    // 채널 호스팅 인터페이스에서만 사용.
    protected IEventLoop? EventLoop => TransportChannel?.EventLoop;
    protected IChannelPipeline? Pipeline => TransportChannel?.Pipeline;


    void ITransportInternal.AttachChannel(IChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        var old = Interlocked.CompareExchange(ref _transportChannel, channel, null);
        if (old is not null && !ReferenceEquals(old, channel))
            throw new InvalidOperationException("Transport에는 하나의 Channel만 연결할 수 있습니다.");
    }

    void ITransportInternal.DetachChannel(IChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        Interlocked.CompareExchange(ref _transportChannel, null, channel);
    }

    public void Assign(ChannelType channelType, IChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        if (channel.ChannelType == ChannelType.None)
            channel.ChannelType = channelType;
        channel.Transport = this;
    }

    public void Unassign(IChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        if (ReferenceEquals(channel.Transport, this))
            channel.Transport = null;
    }

    /// <summary>이 인스턴스가 핸들러에 연결 되어고, 명시적 호출 모드 일 경우 읽기 버퍼 데이터를 수신하는 이벤트를 비동기로 실행합니다.
    /// 이것의 호출은 옵션이며 만약 명시적 호출 모드에서 이 메서드를 호출하지 않으면 <see cref="AbstractTransport.Read(int)"/> 메서드 호출 시 수신이 강제 실행됩니다.</summary>
    void ITransportInternal.BeginRead(int readSize) => BeginReadInternal(readSize);
    void ITransportInternal.Write(object message) => Write(message);
    void ITransportInternal.Flush() => FlushInternal();

    protected void WriteLog(LogLevel level, string message, params object[] arguments)
    {
        if (IsLogging)
        {
            Logger?.Log(level, default(EventId), message, exception: null, formatter: (state, exception) =>
            {
                try
                {
                    return arguments is { Length: > 0 } ? string.Format(null, state, arguments)
                    : state;
                }
                catch (FormatException)
                {
                    return state;
                }
            });
        }
    }

    protected void WriteLog(string message, params object[] arguments)
    {
        WriteLog(LogLevel.Information, message, arguments);
    }

    protected void WriteExceptionLog(string message, Exception exception)
    {
        if (IsLogging)
        {

            Logger?.Log(LogLevel.Error, default(EventId), message, exception, formatter: (state, ex) =>
            {
                return state;
            });
        }
        FireExceptionCaught(exception);
    }

    protected static void DoOperation(
        IEventLoop? eventLoop,
        object instance,
        IEventArg operation,
        Action<object, object> executeOp)
    {
        ArgumentNullException.ThrowIfNull(executeOp);

        if (eventLoop is null)
        {
            executeOp(instance, operation);
            return;
        }

        Operation.InvokeLater(eventLoop, () => executeOp(instance, operation));
    }

    protected void InvokeTransportContext(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (EventLoop is not null)
        {
            Operation.InvokeLater(EventLoop, action);
        }
        else
        {
            action();
        }
    }
}

public partial class AbstractTransport // FSM
{
    public event Action<ITransport>? Active;

    public event Action<ITransport>? Inactive;

    public event Action<ITransport, Exception>? ExceptionCaught;

    public event Action<ITransport, object>? UserEventTriggered;

    public event Action<ITransport, IReadOnlyRentedBuffer<byte>>? RawDataReceived;

    public event Action<ITransport, object>? DataReceived;
    
    public event Action<ITransport>? ReadCompleted;

    public event Action<ITransport>? WritabilityChanged;

    /// <summary>
    /// 지정된 <see cref="TransportState"/>를 추가합니다.
    /// </summary>
    /// <remarks>
    /// 이 메서드는 이미 지정된 상태 값을 포함하고 있으면 아무 작업도 수행하지 않습니다.
    /// 플래그 설정 방식으로 상태 값을 관리할 때 사용됩니다.
    /// </remarks>
    /// <param name="stateToSet">추가할 상태 값입니다.</param>
    protected void SetState(TransportState stateToSet) => Interlocked.Or(ref _state, (int)stateToSet);

    /// <summary>
    /// 지정된 <see cref="TransportState"/>를 추가합니다.
    /// </summary>
    /// <remarks>
    /// 이 메서드는 이미 지정된 상태 값을 포함하고 있으면 아무 작업도 수행하지 않습니다.
    /// 플래그 설정 방식으로 상태 값을 관리할 때 사용됩니다.
    /// </remarks>
    /// <param name="stateToSet">추가할 상태 값입니다.</param>
    /// <returns>상태 값이 새로 추가되었으면 <c>true</c>, 이미 포함되어 있었으면 <c>false</c>입니다.</returns>
    protected bool TrySetState(TransportState stateToSet)
    {
        int oldState;
        int newState;
        do
        {
            oldState = Volatile.Read(ref _state);
            newState = (int)stateToSet;
            if ((oldState & newState) == newState) return false;
        }
        while (Interlocked.CompareExchange(ref _state, oldState | newState, oldState) != oldState);
        return true;
    }

    /// <summary>
    /// 지정된 <see cref="TransportState"/>를 제거하고, 제거 이전의 상태를 반환합니다.
    /// </summary>
    /// <remarks>
    /// 이 메서드는 현재 상태에 지정된 상태가 포함되어 있지 않아도 오류를 발생시키지 않습니다.
    /// 원자적 연산<c>Interlocked.And(ref _state, ~stateToReset)</c>을 사용하여 스레드 안전하게 상태를 제거합니다.
    /// </remarks>
    /// <param name="stateToReset">제거할 상태입니다.</param>
    /// <returns>지정된 상태가 제거되기 전의 원래 상태 값을 나타내는 <see cref="TransportState"/> 값입니다.</returns>
    protected TransportState ResetState(TransportState stateToReset) => (TransportState)Interlocked.And(ref _state, ~((int)stateToReset));

    /// <summary>
    /// 지정된 <see cref="TransportState"/>를 제거합니다. 원자적 연산을 사용하며, 제거 성공 여부를 반환합니다.
    /// </summary>
    /// <remarks>
    /// 반환값은 제거 전 해당 상태가 존재했는지 여부를 나타냅니다.
    /// </remarks>
    /// <param name="stateToReset">
    /// 제거할 <see cref="TransportState"/> 상태입니다.
    /// </param>
    /// <returns>
    /// 제거 전 해당 상태가 하나라도 설정되어 있었으면 <c>true</c>, 그렇지 않으면 <c>false</c>
    /// </returns>
    protected bool TryResetState(TransportState stateToReset) => (Interlocked.And(ref _state, ~(int)stateToReset) & (int)stateToReset) != 0;


    protected AbstractTransport FireActive() { var p = Pipeline; InvokeTransportContext(() => { p?.FireChannelActive(); Active?.Invoke(this); }); return this; }

    protected AbstractTransport FireInactive()
    {
        var p = Pipeline;
        InvokeTransportContext(() => { p?.FireChannelInactive(); Inactive?.Invoke(this); }); return this;
    } 

    protected AbstractTransport FireExceptionCaught(Exception cause) { var p = Pipeline; InvokeTransportContext(() => { p?.FireExceptionCaught(cause); ExceptionCaught?.Invoke(this, cause); }); return this; }

    protected AbstractTransport FireUserEventTriggered(object evt) { var p = Pipeline; InvokeTransportContext(() => { p?.FireUserEventTriggered(evt); UserEventTriggered?.Invoke(this, evt); }); return this; }

    protected AbstractTransport FireRawDataReceived(IReadOnlyRentedBuffer<byte> msg)
    {
        var p = Pipeline;
		InvokeTransportContext(() =>
		{
			try { RawDataReceived?.Invoke(this, msg); }
			catch (Exception ex) { FireExceptionCaught(ex); }
			// 파이프라인 전달. context 기반이 아니라 채널 파이프라인 기반. 참조 정책은 사용자 핸들러가 처리.
			try { p?.FireChannelRead(msg); }
			catch (Exception ex) { FireExceptionCaught(ex); }
			finally { msg.Release(); }
		});
        return this;
    }
    
    protected AbstractTransport FireDataReceived(object msg)
    {
        var p = Pipeline;
        InvokeTransportContext(() =>
        {
            try { DataReceived?.Invoke(this, msg); }
            catch (Exception ex) { FireExceptionCaught(ex); }
            // 파이프라인 전달. context 기반이 아니라 채널 파이프라인 기반. 참조 정책은 사용자 핸들러가 처리.
            try { p?.FireChannelRead(msg); }
            catch (Exception ex) { FireExceptionCaught(ex); }
            finally { (msg as IReferenceCounted)?.Release(); }
        });
        return this;
    }

    protected AbstractTransport FireReadCompleted() { var p = Pipeline;InvokeTransportContext(() => { p?.FireChannelReadComplete(); ReadCompleted?.Invoke(this); }); return this; }


    protected AbstractTransport FireWritabilityChanged() { var p = Pipeline;InvokeTransportContext(() => { p?.FireChannelWritabilityChanged(); WritabilityChanged?.Invoke(this); }); return this; }

    public void Close()
    {
        var isActive = TryResetState(TransportState.Active);
        ResetState(TransportState.Open);
        Close0();
        if (isActive)
        {
            FireInactive();
        }
    }

    protected virtual void Close0() { }

    
    // ChannelPipeline에서 사용자 이벤트 전달.
    public void FireUserEvent(object evt)
    {
        FireUserEventTriggered(evt);
    }

    public void AddCleanUpTask(IDisposable disposable) => Token.Add(disposable);

    public bool RemoveCleanUpTask(IDisposable disposable) => Token.Remove(disposable);

    protected override void DisposeManagedResources()
    {
        Dispose0();
    }

    protected virtual void Dispose0() 
    {
        var c = TransportChannel;
        if (c is not null && ReferenceEquals(c.Transport, this))
            c.Transport = null;
        Token.Dispose();
    }


    protected bool IsInState(TransportState stateToCheck) => (Volatile.Read(ref _state) & (int)stateToCheck) == (int)stateToCheck;


    protected virtual void BeginReadInternal(int readSize = -1) { }
    protected virtual void FlushInternal() { }
    public virtual void Write(object sample) { }
    public virtual void Write<TSample>(TSample sample) where TSample : class, IEquatable<TSample> { }
    public virtual void Read(int readSize = -1) { }
}


/// <summary>
/// ConcurrentBag 대체 최적화 버전.
/// 일반적인 producer-consumer 패턴 (단일 writer, 여러 reader) 을 가정합니다.
/// </summary>
public class EventArgsPool
{
    private readonly System.Collections.Concurrent.ConcurrentStack<IEventArg> _pool;
    public int Count => _pool.Count;
    public int Capacity { get; }

    public EventArgsPool(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be greater than 0");

        Capacity = capacity;
        _pool = new System.Collections.Concurrent.ConcurrentStack<IEventArg>();
    }

    public void Push<TEventArgs>(TEventArgs item) where TEventArgs : class, IEventArg
    {
        ArgumentNullException.ThrowIfNull(item
#if !NET6_0_OR_GREATER
            , nameof(item)
#endif
            );

        item.Reset();

        if (_pool.Count >= Capacity)
        {
            item.Dispose();
            return;
        }


        // 문제는 _pool.Count >= Capacity 체크와 Push 사이의 race condition입니다.
        // 여러 스레드가 동시에 이 조건을 통과할 수 있으므로 TryPush 을 사용할 필요는 없습니다.
        _pool.Push(item);
    }

    public TEventArgs? Pop<TEventArgs>() where TEventArgs : class, IEventArg
    {
        int attempts = _pool.Count;
        List<IEventArg>? skipped = null;

        while (attempts-- >= 0 && _pool.TryPop(out var item))
        {
            if (item is TEventArgs typedItem)
            {
                // Reset은 나중에 Push 할 때 호출됨.
                PushBack(skipped);
                return typedItem;
            }

            (skipped ??= []).Add(item); // 잘못된 타입이면 다시 넣는다. (바로 넣으면 같은 항목만 다시 꺼내므로 끝난 뒤 넣는다.)
        }

        PushBack(skipped);
        return null;
    }

    private void PushBack(List<IEventArg>? skipped)
    {
        if (skipped is not null) _pool.PushRange(skipped.ToArray());
    }

    public void Clear()
    {
        while (_pool.TryPop(out var item))
        {
            item.Dispose();
        }
    }
}

public abstract partial class AbstractTransport<TTransport> : AbstractTransport, ITransport<TTransport> where TTransport : ITransport<TTransport>
{
    protected EventArgsPool ReadOperationPool { get => _readOperationPool; set => _readOperationPool = value; }
    protected EventArgsPool WriteOperationPool { get => _writeOperationPool; set => _writeOperationPool = value; }

    private EventArgsPool _readOperationPool = new(100);
    private EventArgsPool _writeOperationPool = new(100);

    protected bool ReadPending { get; set; }
}

// 데이터 송수신 - Send, Receive, Read, Write 까지 오케스트레이션 담당.
public abstract partial class AbstractTransport<TTransport> // 동시 실행configuration
{
    // 피드백 루프 문제를 코드로 점검.
    // Transport 내부에서 백프레셔 등으로 쓰기 큐가 꽉 차면, Task.Run으로 쓰기를 밀어 넣음.
    // 이 쓰기 작업이 SendChannel을 꽉 채워 _writable을 0으로 만듦.
    // Netty가 "쓰기 중단"을 보고 채널을 멈추면 파이프라인이 쓰기 큐(ChannelOutboundBuffer)에서 대기하게 됨.
    // ⚠️ 이것이 Writability가 Stop이면 쓰기 중단하는 원인 중에 하나임.
    // 백프레셔 작업 직렬화를 위해서 SingleConsumerQueue 체인을 사용하기로 함. 대부분 1건의 대기가 일어나기에 Size=1로 생성.

    public int PendingWriteCount => Volatile.Read(ref _pendingWrites);
    private int _pendingWrites;
    private int _backpressurePending;

    public override bool IsWritable => Volatile.Read(ref _writable) != 0;

    private void UpdateWritability(int pending)
    {
        // 중단(false)과 재개(true) 기준을 다르게 잡아
        // 경계선에서 쓰기 가능 신호가 깜빡이는 것(플래핑)을 막는다.
        while (true)
        {
            var current = Volatile.Read(ref _writable);
            var desired = pending >= WriteBufferHighWaterMark ? 0
                : pending <= WriteBufferLowWaterMark ? 1
                : current;
            if (desired != current
                && Interlocked.CompareExchange(ref _writable, desired, current) == current)
            {
                FireWritabilityChanged();
            }

            // 다른 스레드가 그사이 카운터를 바꿨다면 상태를 다시 계산해 맞춘다.
            var observed = Volatile.Read(ref _pendingWrites);
            if (observed == pending) return;
            pending = observed;
        }
    }

    protected Pipe Pipe => _pipe ?? (_pipe = _pipeOptions is { } options ? new Pipe(options) : new Pipe());
    private Pipe? _pipe;
    private readonly PipeOptions? _pipeOptions;

    protected virtual Channel<IReadOnlyRentedBuffer<byte>> CreateSendChannel() => System.Threading.Channels.Channel.CreateUnbounded<IReadOnlyRentedBuffer<byte>>();
    protected Channel<IReadOnlyRentedBuffer<byte>> SendChannel { get; init; }
    protected Channel<IReadOnlyRentedBuffer<byte>> ReceiveChannel { get; init; }

    /// <summary>
    /// 비동기 작업 취소를 위한 토큰 소스입니다.
    /// <para><b>파생 클래스에서는 절대 사용 금지</b></para>
    /// </summary>
    protected CancellationTokenSource Cancellation { get; set; }

    /// <summary>
    /// Write(Send) 버퍼 크기를 설정하거나 가져옵니다. 스캐터/게더 버퍼의 크기를 가리킵니다.
    /// <para><b>오브젝트 생성 후 설정 해야 하는 프로퍼티 입니다.</b></para>
    /// </summary>
    public virtual int SendBufferSize
    {
        get => _sendBufferSize;
        set
        {
            if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), value, "버퍼 크기는 1 이상이어야 합니다.");
            _sendBufferSize.TryUpdateValue(value);
        }
    }
    private int _sendBufferSize = 32768;

    /// <summary>
    /// Read(Receive) 버퍼 크기를 설정하거나 가져옵니다.
    /// <para><b>오브젝트 생성 후 설정 해야 하는 프로퍼티 입니다.</b></para>
    /// </summary>
    public virtual int ReadBufferSize
    {
        get => _readBufferSize;
        set
        {
            if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), value, "버퍼 크기는 1 이상이어야 합니다.");
            _readBufferSize.TryUpdateValue(value);
        }
    }
    private int _readBufferSize = 32768;

    protected abstract void DoClose();

    /// <summary>
    /// 초기화 패턴 권장.
    /// </summary>
    protected AbstractTransport(PipeOptions? pipeOptions = null)
    {
        Logger = CreateLogger(GetType().Name);
        _pipeOptions = pipeOptions;
        SendChannel = CreateSendChannel();
        ReceiveChannel = System.Threading.Channels.Channel.CreateUnbounded<IReadOnlyRentedBuffer<byte>>();
        Cancellation = new CancellationTokenSource();
        StartSendLoop();
        StartReceiveLoop();
    }

    protected override void Dispose0()
    {
        Close();
        try
        {
            // Channel 루프를 확실히 깨운다. (close와 read loop 리소스 해제의 순서에 따른 의존도가 조금이라도 높아 보이는 현 코드에서는꼭 필요.)
            Cancellation.Cancel(); // is cancellable true;
        }
        catch (ObjectDisposedException) { }
        SendChannel.Writer.TryComplete();   // 쓰기 완료.

        // 리소스 회수와 상대방 피드백이 없을 경우를 대비해서 완료
        ReceiveChannel.Writer.TryComplete();

        // 채널을 통해 전달했으나 처리되지 않은 메모리들은 모두 반환.
        while (SendChannel.Reader.TryRead(out var msg))
        {
            msg.Release();
        }

        // 채널을 통해 전달했으나 처리되지 않은 메모리들은 모두 반환.
        while (ReceiveChannel.Reader.TryRead(out var msg))
        {
            msg.Release();
        }

        base.Dispose0();
        DoClose();

        // 자식/파생 클래스 리소스 해제를 기다렸다가 Cancellation을 폐기한다.
        // (disposed된 CancellationTokenSource를 사용하는 예외 방지)
        Task.WhenAll(_sendLoopTask ?? Task.CompletedTask, _receiveLoopTask ?? Task.CompletedTask)
            .ContinueWith((_, state) =>
            {
                var self = (AbstractTransport<TTransport>)state!;
                self.Cancellation.Dispose();
                self._readOperationPool.Clear();
                self._writeOperationPool.Clear();
            }, this, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    protected virtual void DoBeginRead(int bufferSize = -1)
    {
        if (!IsOpen) return;

        InvokeTransportContext(() =>
        {
            ReadPending = true;
            if (TrySetState(TransportState.ReadScheduled))
            {
                ScheduledRead(bufferSize == -1 ? ReadBufferSize : bufferSize);
            }
        });
    }


    protected override void BeginReadInternal(int readSize = -1)
    {
        if (!IsActive) return;
        DoBeginRead(readSize);
    }
    public override void Write(object sample)
    {
        switch (sample)
        {
            case ReadOnlyMemory<byte> m: Write(m); break;
            case Memory<byte> m: Write(m); break;
            case byte[] m: Write(m.AsMemory()); break;
            case ArraySegment<byte> m when m.Array is not null: Write(m.AsMemory()); break;
            case IReadOnlyRentedBuffer<byte> message:
                using (message) { Write(message.ArraySegment.AsMemory(message.ReaderIndex, message.ReadableBytes)); }
                break;
            default: break;
        }
    }
    protected override void FlushInternal() => Flush();
    protected virtual void Read0(int readSize = -1) => DoBeginRead(readSize);
    protected virtual void Flush0() { }

    protected virtual IReadOnlyRentedBuffer<byte> CreateSendBuffer(ReadOnlyMemory<byte> message) => RentedBuffer.Create(message);
    
    /// <summary>
    /// 파생 클래스가 기본 구현인 채널(<see cref="SendChannel"/>) 사용을 포기하고 별도의 조정을 원할 경우 override 합니다.
    /// </summary>
    /// <param name="message">전송할 바이트열입니다.</param>
    protected virtual void Write0(ReadOnlyMemory<byte> message) => EnqueueSend(CreateSendBuffer(message));

    protected void EnqueueSend(IReadOnlyRentedBuffer<byte> data)
    {
        ArgumentNullException.ThrowIfNull(data
#if !NET6_0_OR_GREATER
            , nameof(data)
#endif
        );

        // 하이워터 초과(_backpressurePending > 0) 또는 채널이 꽉 찬 상태에서는 inline TryWrite(논블로킹, 카운터 증가)가 블로킹
        // 핸들러 writeAsync를 블로킹해 흐름 제어가 깨진다. 두 경우 모두 EnqueueSendAsync 비동기 경로 사용.
        if (Volatile.Read(ref _backpressurePending) == 0 && SendChannel.Writer.TryWrite(data))
        {
            UpdateWritability(Interlocked.Increment(ref _pendingWrites));
            return;
        }

        // 하이워터 초과 또는 채널 포화 → 백프레셔 대기 경로로 위임
        ChainEnqueueSend(data);
    }

    // 현재 비동기흐름은 [채널 포화] 상태 시나리오 때문에 이후 비동기 호출이 정렬되지 않으므로 비동기 이전 작업이 끝나기를 기다리게 해서 모든 호출이 정렬되도록 예약.
    // 연결과 해제가 빈번하게 발생하는 프로토콜에서는 비동기 함수의 호출을 대비해서 비동기 이전 작업 끝나기를 대기하도록 수정. .
    private void ChainEnqueueSend(IReadOnlyRentedBuffer<byte> data)
    {
        // 큐 진입과 꼬리 갱신을 한 잠금 안에서 수행해 백프레셔 대기 건의 원자적 순서를 보장한다.
        lock (_backpressureSync)
        {
            Interlocked.Increment(ref _backpressurePending); // WriteAsync 호출 전에 증가.
            _backpressureTail = ChainEnqueueSendCore(_backpressureTail, data);
        }
    }

    // 이전 백프레셔 대기 건이 완료(성공/취소)될 때까지 기다린 뒤 이번 건을 처리한다.
    // Task.Run 시작 시 아직 증가하지 않았을 수 있으므로 Handler에서 await 하는 대신 Transport에서 await.
    private async Task ChainEnqueueSendCore(Task previous, IReadOnlyRentedBuffer<byte> data)
    {
        await previous.ConfigureAwait(false);
        try
        {
            await EnqueueSendAsync(data).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _backpressurePending);
        }
    }

    protected async Task EnqueueSendAsync(IReadOnlyRentedBuffer<byte> data)
    {
        ArgumentNullException.ThrowIfNull(data
#if !NET6_0_OR_GREATER
            , nameof(data)
#endif
        );

        // 채널이 비우기를 기다리게 되는 시점부터 쓰기 가능 신호를 내린다(WriteAsync는 이미 완료).
        if (Interlocked.Exchange(ref _writable, 0) != 0) FireWritabilityChanged();
        try
        {
            // 단일 읽기: WaitToWriteAsync → 공간 생김 시 다른 대기자에게 알림 → TryWrite.
            // WriteAsync의 래핑/재대기 간극 없이 메시지당 채널 데이터 갱신 신호가 1회만 발행된다.
            while (await SendChannel.Writer.WaitToWriteAsync(Cancellation.Token))
            {
                if (SendChannel.Writer.TryWrite(data))
                {
                    UpdateWritability(Interlocked.Increment(ref _pendingWrites));
                    return;
                }
            }

            data.Release();
        }
        catch (Exception ex)
        {
            data.Release();
            if (ex is not OperationCanceledException)
            {
                WriteExceptionLog($"Send enqueue failed: {ex.Message}", ex);
            }
        }
    }

    public void Write(ReadOnlyMemory<byte> message)
    {
        if (!IsActive) return;
        Operation.DoSuppressOperation(() => Write0(message));
    }

    public void Flush()
    {
        if (!IsActive) return;
        Flush0();
    }

    public override void Read(int readSize = -1)
    {
        if (!IsActive) return;
        Read0(readSize);
    }
}

// 데이터 송수신 - Send, Receive, Read, Write 까지 오케스트레이션 담당 - IOCP 등 IO 처리는 파생 클래스에서 담당.
public abstract partial class AbstractTransport<TTransport> // 버퍼 관리
{
    protected virtual int MaxWriteChunkSize => SendBufferSize;

    protected TEventArgs PrepareReadOperation<TEventArgs>(
        int bufferSize,
        Func<TEventArgs> factory) where TEventArgs : class, IEventArg
    {
        ArgumentNullException.ThrowIfNull(factory
#if !NET6_0_OR_GREATER
            , nameof(factory)
#endif
        );

        var readOp = ReadOperationPool.Pop<TEventArgs>() ?? factory();
        IWritableRentedBuffer<byte> buffer = RentedBuffer.Create<byte>(bufferSize, false);
        readOp.UserToken = buffer;
        readOp.SetBuffer(buffer.GetMemory(bufferSize));
        return readOp;
    }

    protected TEventArgs PrepareWriteOperation<TEventArgs>(
        IReadOnlyRentedBuffer<byte> buffer,
        Func<TEventArgs> factory) where TEventArgs : class, IEventArg
    {
        ArgumentNullException.ThrowIfNull(buffer
#if !NET6_0_OR_GREATER
            , nameof(buffer)
#endif
        );
        ArgumentNullException.ThrowIfNull(factory
#if !NET6_0_OR_GREATER
            , nameof(factory)
#endif
        );

        var writeOp = WriteOperationPool.Pop<TEventArgs>() ?? factory();
        writeOp.UserToken = buffer;

        var seg = buffer.ArraySegment; // rent된 버퍼이므로 해당 색션은 유효.
        writeOp.SetBuffer(seg.AsMemory(buffer.ReaderIndex, Math.Min(buffer.ReadableBytes, MaxWriteChunkSize)));

        return writeOp;
    }

    protected void ReturnReadOperation(IEventArg readOp)
    {
        ArgumentNullException.ThrowIfNull(readOp
#if !NET6_0_OR_GREATER
            , nameof(readOp)
#endif
        );

        if (readOp.UserToken is IRentedBuffer<byte> rented)
        {
            readOp.SetBuffer(Memory<byte>.Empty);
            rented.Dispose();
            readOp.UserToken = null;
        }
        readOp.Complete();
        ReadOperationPool.Push(readOp);
    }

    protected void ReturnWriteOperation(IEventArg writeOp)
    {
        ArgumentNullException.ThrowIfNull(writeOp
#if !NET6_0_OR_GREATER
            , nameof(writeOp)
#endif
        );

        // 송신 버퍼는 전송을 보류할 수 있다 - 특히 비동기.
        writeOp.Complete();
        WriteOperationPool.Push(writeOp);
    }

    protected void ClearReadPending() => ReadPending = false;
}

// 채널 호스팅
public abstract partial class AbstractTransport<TTransport>
{
    private Task _backpressureTail = Task.CompletedTask;
    private readonly object _backpressureSync = new();

    private int _writable = 1;

    /// <summary>
    /// 쓰기 가능 중단(true→false) 임계 크기(op 수).
    /// </summary>
    public int WriteBufferHighWaterMark { get; set; } = 64;

    /// <summary>
    /// 쓰기 가능 재개(false→true) 임계 크기(op 수).
    /// 
    /// 단일 기준이면 경계선에서 신호가 깜빡이므로(prevent runtime flap) <see cref="WriteBufferHighWaterMark"/>보다 낮게 설정합니다.
    /// </summary>
    public int WriteBufferLowWaterMark { get; set; } = 32;

    private Task? _sendLoopTask;
    private Task? _receiveLoopTask;

    protected virtual Task SendBufferAsync(IReadOnlyRentedBuffer<byte> buf) => Task.CompletedTask;

    private void StartSendLoop()
    {
        if (_sendLoopTask is not null) return;
        var token = Cancellation.Token;  // 캡처 해서 변경에 대비.
        _sendLoopTask = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    while (SendChannel.Reader.TryRead(out var buf))
                    {
                        try
                        {
                            using (buf) // Send가 비동기로 전송하는 경우 끝날 때 까지 참조 점유. GC 대기인지 기다리기인지 고려.
                            {
                                if (IsActive)
                                {
                                    await SendBufferAsync(buf);  // No propagate exceptions.
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteExceptionLog($"SendError: {ex.Message}", ex);
                        }
                        finally
                        {
                            UpdateWritability(Interlocked.Decrement(ref _pendingWrites));
                        }
                    }

                    if (await SendChannel.Reader.WaitToReadAsync(token)) continue;
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
        });
    }

    private void StartReceiveLoop()
    {
        if (_receiveLoopTask is not null) return;
        var token = Cancellation.Token;  // 캡처 해서 변경에 대비.
        _receiveLoopTask = Task.Run(async () =>
        {
            try
            {
                while (await ReceiveChannel.Reader.WaitToReadAsync(token))
                {
                    var anyRead = false;
                    while (ReceiveChannel.Reader.TryRead(out var buf))
                    {
                        try
                        {
                            if (IsActive)
                            {
                                FireRawDataReceived(buf);
                                anyRead = true;
                            }
                            else
                            {
                                buf?.Release();
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteExceptionLog($"Receive Caught : {ex.Message}", ex);
                        }
                    }

                    // 묶음 단위로 한 번만 보고한다.
                    if (anyRead) FireReadCompleted();
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
        });
    }
    protected virtual void ScheduledRead(int bufferSize = 4096)
    {
    }

    protected bool DoWrite(IEventArg writeOp)
    {
        if (TrySetState(TransportState.WriteScheduled))
        {
            var ret = false;
            try
            {
                ret = ScheduledWrite(writeOp);
            }
            finally
            {
                if (!ret) ResetState(TransportState.WriteScheduled);
            }

            return ret;
        }
        return false;
    }

    protected virtual bool ScheduledWrite(IEventArg obj) => false;
}
