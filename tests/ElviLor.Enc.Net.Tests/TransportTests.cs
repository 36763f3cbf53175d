using Microsoft.Extensions.Logging;
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net.Tests;

public class TransportTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task WritesReachSendBufferAsyncInOrderAndOnlyWhileActive()
    {
        using var t = new TestTransport();
        t.Write(new byte[] { 0 });
        t.Write((object)new byte[] { 0 });
        await Task.Delay(50);
        Assert.Empty(t.Sent);

        t.Connect();
        var rented = RentedBuffer.Create(new byte[] { 9, 5, 6 });
        // With reader index 1, only 5,6 of 9,5,6 is sent.
        rented.SetReaderIndex(1);
        t.Write(new byte[] { 1 });
        t.Write(new ReadOnlyMemory<byte>([2, 2]));
        t.Write((object)new byte[] { 3 });
        t.Write((object)new Memory<byte>([4]));
        t.Write((object)new ArraySegment<byte>([0, 7, 8, 0], 1, 2));
        t.Write((object)rented);

        await TestTransport.Until(() => t.Sent.Count == 6);
        Assert.Equal(new[] { "1", "2,2", "3", "4", "7,8", "5,6" }, t.Sent.Select(b => string.Join(",", b)));
        Assert.True(rented.IsDisposed);
    }

    [Fact]
    public async Task ReceivedBuffersRaiseRawDataThenOneReadCompletedAndAreReleased()
    {
        using var t = new TestTransport();
        var events = new List<string>();
        var firstSeen = new ManualResetEventSlim();
        var goOn = new ManualResetEventSlim();
        var buffers = new[] { RentedBuffer.Create(new byte[] { 1 }), RentedBuffer.Create(new byte[] { 2 }), RentedBuffer.Create(new byte[] { 3 }) };
        t.RawDataReceived += (_, b) =>
        {
            // The count is recorded to show each buffer is held once while the handler runs.
            lock (events) events.Add($"raw{b.WrittenSpan[0]}:{b.ReferenceCount}");
            firstSeen.Set();
            // Blocking the first handler lets buffers 2 and 3 queue up. All three are then drained
            // as one batch that ends in a single "done".
            goOn.Wait(Wait);
        };
        t.ReadCompleted += _ => { lock (events) events.Add("done"); };

        var whileInactive = RentedBuffer.Create(new byte[] { 0 });
        t.Receive(whileInactive);
        // A buffer received while inactive is released without raising any event.
        await TestTransport.Until(() => whileInactive.IsDisposed);
        await Task.Delay(50);
        t.Connect();
        t.Receive(buffers[0]);
        Assert.True(firstSeen.Wait(Wait));
        t.Receive(buffers[1]);
        t.Receive(buffers[2]);
        goOn.Set();

        await TestTransport.Until(() => { lock (events) return events.Count == 4; });
        Assert.Equal(new[] { "raw1:1", "raw2:1", "raw3:1", "done" }, events);
        Assert.All(buffers, b => Assert.True(b.IsDisposed));

        object? data = null;
        t.DataReceived += (_, m) => data = m;
        var message = RentedBuffer.Create(new byte[] { 4 });
        t.RaiseDataReceived(message);
        Assert.Same(message, data);
        Assert.True(message.IsDisposed);
    }

    [Fact]
    public async Task WritabilityFollowsTheWaterMarks()
    {
        // Reaching the high mark makes the transport unwritable: the 4th write gives (false, 4).
        // Draining down to the low mark makes it writable again: (true, 2).
        using var t = new TestTransport { WriteBufferHighWaterMark = 4, WriteBufferLowWaterMark = 2 };
        var gate = new TaskCompletionSource();
        t.OnSend = _ => gate.Task;
        var changes = new List<(bool, int)>();
        t.WritabilityChanged += tr => { lock (changes) changes.Add((t.IsWritable, t.PendingWriteCount)); };
        t.Connect();

        var writable = new List<bool>();
        for (byte i = 1; i <= 6; i++)
        {
            t.Write(new[] { i });
            writable.Add(t.IsWritable);
        }
        Assert.Equal(new[] { true, true, true, false, false, false }, writable);

        gate.SetResult();
        await TestTransport.Until(() => t.PendingWriteCount == 0);
        Assert.True(t.IsWritable);
        Assert.Equal(new[] { (false, 4), (true, 2) }, changes);
        Assert.Equal(Enumerable.Range(1, 6).Select(i => (byte)i), t.Sent.Select(b => b[0]));
    }

    [Fact]
    public async Task FullBoundedSendChannelStopsWritabilityUntilItDrains()
    {
        using var t = new BoundedTestTransport { WriteBufferHighWaterMark = 4, WriteBufferLowWaterMark = 2 };
        var gate = new TaskCompletionSource();
        t.OnSend = _ => gate.Task;
        var changes = new List<bool>();
        t.WritabilityChanged += tr => { lock (changes) changes.Add(t.IsWritable); };
        t.Connect();

        t.Write(new byte[] { 1 });
        // Wait until the first buffer is held at the gate. Write 2 then fills the capacity-1
        // channel and write 3 cannot enter, so writability drops with only 3 pending against a
        // high mark of 4.
        await TestTransport.Until(() => { lock (t.Sent) return t.Sent.Count == 1; });
        t.Write(new byte[] { 2 });
        t.Write(new byte[] { 3 });
        Assert.False(t.IsWritable);
        Assert.Equal(new[] { false }, changes);

        gate.SetResult();
        await TestTransport.Until(() => t.PendingWriteCount == 0 && t.Sent.Count == 3);
        Assert.True(t.IsWritable);
        Assert.Equal(new[] { false, true }, changes);
    }

    [Fact]
    public void StateSetterKeepsScheduledBitsAndCloseRaisesInactiveOnce()
    {
        using var t = new TestTransport();
        var inactive = 0;
        t.Inactive += _ => inactive++;
        // Close before Connect raises no Inactive event.
        t.Close();
        Assert.Equal(0, inactive);

        t.Connect();
        ((ITransportInternal)t).BeginRead(-1);
        ((ITransportInternal)t).BeginRead(16);
        Assert.Equal(new[] { t.ReadBufferSize }, t.ScheduledReads);

        // The setter keeps ReadScheduled and ignores WriteScheduled: setting Active|WriteScheduled
        // yields Active|ReadScheduled.
        t.State = TransportState.Open;
        Assert.Equal(TransportState.Open | TransportState.ReadScheduled, t.State);
        t.State = TransportState.Active | TransportState.WriteScheduled;
        Assert.Equal(TransportState.Active | TransportState.ReadScheduled, t.State);

        t.Close();
        t.Close();
        Assert.Equal(1, inactive);
        Assert.False(t.IsOpen);
        Assert.False(t.IsActive);
        Assert.Throws<ArgumentOutOfRangeException>(() => t.SendBufferSize = 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => t.ReadBufferSize = 0);
    }

    [Fact]
    public async Task DisposeEndsBothLoopsReleasesQueuedBuffersAndCallsDoClose()
    {
        var t = new TestTransport();
        var gate = new TaskCompletionSource();
        t.OnSend = _ => gate.Task;
        var inHandler = new ManualResetEventSlim();
        var goOn = new ManualResetEventSlim();
        t.RawDataReceived += (_, _) => { inHandler.Set(); goOn.Wait(Wait); };
        t.Connect();

        t.Write(new byte[] { 1 });
        t.Write(new byte[] { 2 });
        t.Write(new byte[] { 3 });
        // The first write is held at the gate, so writes 2 and 3 stay queued as Created[1] and
        // Created[2].
        await TestTransport.Until(() => t.Sent.Count == 1);
        t.Receive(1);
        // The receive loop is now blocked in its handler, so the next buffer stays queued in the
        // channel.
        Assert.True(inHandler.Wait(Wait));
        var queued = RentedBuffer.Create(new byte[] { 2 });
        t.Receive(queued);
        var pooled = new TestEventArg();
        t.ReturnRead(pooled);

        // Dispose calls DoClose and releases queued buffers right away, without waiting for either
        // loop to finish.
        t.Dispose();

        Assert.Equal(1, t.DoCloseCount);
        Assert.True(queued.IsDisposed);
        Assert.True(t.Created[1].IsDisposed);
        Assert.True(t.Created[2].IsDisposed);
        Assert.False(t.Receive(3));
        goOn.Set();
        gate.SetResult();
        // 두 루프가 모두 끝난 뒤에야 작업 풀이 비워진다.
        await pooled.Disposed.Task.WaitAsync(Wait);
        // Queued writes are dropped rather than sent.
        Assert.Single(t.Sent);
        Assert.Throws<ObjectDisposedException>(() => t.CancellationToken);
    }

    [Fact]
    public async Task SendFailureRaisesExceptionCaughtAndIsLogged()
    {
        var factory = new ListLoggerFactory();
        DefaultLoggerFactory.Factory = factory;
        TestTransport t;
        // The factory is read at construction. The finally block resets it so that later tests do
        // not log into this list.
        try { t = new TestTransport { IsLogging = true }; }
        finally { DefaultLoggerFactory.Factory = null!; }

        using (t)
        {
            var failure = new InvalidOperationException("boom");
            t.OnSend = _ => throw failure;
            var caught = new TaskCompletionSource<Exception>();
            t.ExceptionCaught += (_, e) => caught.TrySetResult(e);
            t.Connect();
            t.Write(new byte[] { 1 });

            Assert.Same(failure, await caught.Task.WaitAsync(Wait));
            // The log category is the name of the concrete derived type.
            var entry = Assert.Single(factory.Entries, e => e.Category == nameof(TestTransport));
            Assert.Equal(LogLevel.Error, entry.Level);
            Assert.Same(failure, entry.Exception);
            Assert.Contains("boom", entry.Message);
            // A failed write still leaves the pending count.
            await TestTransport.Until(() => t.PendingWriteCount == 0);
        }
    }

    [Fact]
    public async Task AssignedChannelReceivesPipelineEventsThroughItsEventLoop()
    {
        var parts = ChannelParts.Create();
        var t = new TestTransport();
        t.Assign(ChannelType.Tcp, parts.Channel);
        Assert.Equal(ChannelType.Tcp, parts.Type);
        Assert.Same(parts.Channel, t.Channel);
        t.Unassign(parts.Channel);
        Assert.Null(parts.Transport);
        Assert.Null(t.Channel);

        var other = ChannelParts.Create(ChannelType.Udp);
        t.Assign(ChannelType.Tcp, other.Channel);
        // A channel that already has a type keeps it. Only a channel with ChannelType.None takes
        // the assigned one.
        Assert.Equal(ChannelType.Udp, other.Type);
        // A second channel cannot be attached while another is attached.
        Assert.Throws<InvalidOperationException>(() => ((ITransportInternal)t).AttachChannel(parts.Channel));
        t.Unassign(other.Channel);

        ((ITransportInternal)t).AttachChannel(parts.Channel);
        // This setter attaches the same channel again, which must not throw.
        parts.Transport = t;
        t.OnSend = _ => throw new IOException("send");
        t.Connect();
        t.Receive(1);
        await TestTransport.Until(() => parts.PipelineCalls.Any(c => c.Name == "FireChannelReadComplete"));
        t.Write(new byte[] { 1 });
        await TestTransport.Until(() => parts.PipelineCalls.Any(c => c.Name == "FireExceptionCaught"));
        t.Dispose();

        Assert.Equal(
            new[] { "FireChannelActive", "FireChannelRead", "FireChannelReadComplete", "FireExceptionCaught", "FireChannelInactive" },
            parts.PipelineCalls.Select(c => c.Name));
        // Every pipeline event reaches the channel inside EventLoop.Execute.
        Assert.All(parts.PipelineCalls, c => Assert.True(c.InExecute));
        Assert.Null(parts.Transport);
        Assert.Null(t.Channel);
    }

    [Fact]
    public void ReadOperationsArePooledAndWritesRunOnlyWhenNoneIsScheduled()
    {
        using var t = new TestTransport { ReadPool = new EventArgsPool(1) };
        var created = 0;
        TestEventArg Factory() { created++; return new TestEventArg(); }

        var op = t.PrepareRead(64, Factory);
        var buffer = Assert.IsAssignableFrom<IWritableRentedBuffer<byte>>(op.UserToken);
        Assert.Equal(64, op.Buffer.Length);
        // Returning the operation disposes its rented buffer, clears UserToken, and calls Complete
        // and Reset once each.
        t.ReturnRead(op);
        Assert.True(buffer.IsDisposed);
        Assert.Null(op.UserToken);
        Assert.Equal((1, 1), (op.Completed, op.Resets));

        // The pooled operation is reused even for a different size, and the factory is not called
        // again.
        Assert.Same(op, t.PrepareRead(16, Factory));
        Assert.Equal(1, created);
        var extra = new TestEventArg();
        t.ReturnRead(op);
        // The pool holds one item, so the extra operation is disposed instead of kept.
        t.ReturnRead(extra);
        Assert.True(extra.Disposed.Task.IsCompleted);
        Assert.False(op.Disposed.Task.IsCompleted);

        var pool = new EventArgsPool(4);
        var other = new OtherEventArg();
        pool.Push(other);
        pool.Push(op);
        Assert.Same(other, pool.Pop<OtherEventArg>());   // 다른 타입이 위에 있어도 찾아 꺼낸다.
        Assert.Same(op, pool.Pop<TestEventArg>());
        Assert.Null(pool.Pop<OtherEventArg>());

        Assert.True(t.TryWrite(op));
        // While WriteScheduled is set, TryWrite returns false without calling ScheduledWrite.
        Assert.False(t.TryWrite(op));
        Assert.Equal(1, t.ScheduledWriteCount);
        Assert.True(t.State.HasFlag(TransportState.WriteScheduled));
        t.ClearState(TransportState.WriteScheduled);
        t.OnScheduledWrite = _ => false;
        // When ScheduledWrite returns false, the scheduled flag is cleared again.
        Assert.False(t.TryWrite(op));
        Assert.False(t.State.HasFlag(TransportState.WriteScheduled));
        Assert.Equal(2, t.ScheduledWriteCount);
    }
}
