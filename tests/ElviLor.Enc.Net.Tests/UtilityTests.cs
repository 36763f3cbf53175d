/*
 * Tests for small helpers: ActionHandler runs its lambda, TryUpdateValue reports change,
 * StackTraceInfo names its caller, ChannelGroupException pairs channels with causes and rejects an
 * empty or null list, ArrayPoolAllocator sizing and zero-length rents, and SafeGlobalIntPtr
 * disposal.
 */
using System.Runtime.CompilerServices;

namespace ElviLor.Enc.Net.Tests;

public class UtilityTests
{
    [Fact]
    public async Task ActionHandlerRunsItsLambda()
    {
        var seen = 0;
        IItemHandler<int> handler = new ActionHandler<int>("add", i => { seen += i; return Task.CompletedTask; });
        await handler.ProcessAsync(5);
        Assert.Equal(("add", 5), (handler.Name, seen));
    }

    [Fact]
    public void TryUpdateValueReportsWhetherTheValueChanged()
    {
        var value = 1;
        // TryUpdateValue writes back into the local variable. The second call passes the same
        // value, so nothing changes and it returns false.
        Assert.True(value.TryUpdateValue(2));
        Assert.Equal(2, value);
        Assert.False(value.TryUpdateValue(2));
    }

    /// <summary>
    /// NoInlining on this helper and on the test keeps both frames on the stack, so Extract can
    /// find the calling method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static StackTraceInfo WhoCalledMe() => StackTraceInfo.Extract();

    [Fact]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackTraceInfoNamesTheCallingMethod()
    {
        var info = WhoCalledMe();
        Assert.Equal(nameof(StackTraceInfoNamesTheCallingMethod), info.FuncName);
        Assert.Equal(nameof(UtilityTests), info.ClassName);
        Assert.Contains(nameof(StackTraceInfoNamesTheCallingMethod), info.ToString());
    }

    [Fact]
    public void ChannelGroupExceptionListsFailedChannelsAndRefusesAnEmptyList()
    {
        var channel = ChannelParts.Create().Channel;
        var cause = new IOException("down");
        // One failed channel is paired with its cause, and the exception enumerates that pair.
        var error = new ChannelGroupException([new KeyValuePair<IChannel, Exception>(channel, cause)]);
        var failed = Assert.Single(error);
        Assert.Same(channel, failed.Key);
        Assert.Same(cause, failed.Value);

        Assert.Throws<ArgumentException>(() => new ChannelGroupException([]));
        Assert.Throws<ArgumentNullException>(() => new ChannelGroupException(null!));
    }

    [Fact]
    public void ArrayPoolAllocatorRentsAtLeastTheAskedLength()
    {
        var allocator = ArrayPoolAllocator<byte>.Default;
        // The lengths sit on both sides of 16 and 128, and the list ends with a 20 MiB request.
        // Each rented array must be at least the asked length.
        foreach (var length in new[] { 1, 16, 17, 128, 129, 20 * 1024 * 1024 })
        {
            var array = allocator.Rent(length);
            Assert.True(array.Length >= length);
            allocator.Return(array, false);
        }

        // A zero-length rent returns the shared Empty array. Returning that array is accepted.
        Assert.Same(ArrayPoolAllocator<byte>.Empty, allocator.Rent(0));
        Assert.Empty(allocator.Rent(0));
        allocator.Return(allocator.Rent(0), true);
        Assert.Throws<ArgumentOutOfRangeException>(() => allocator.Rent(-1));
    }

    [Fact]
    public void SafeGlobalIntPtrFreesItsMemoryOnce()
    {
        var memory = new SafeGlobalIntPtr(64);
        IntPtr pointer = memory;
        Assert.NotEqual(IntPtr.Zero, pointer);
        // Writes 8 bytes at offset 56, the last 8 bytes of the 64-byte block, so the whole
        // allocation must be writable.
        System.Runtime.InteropServices.Marshal.WriteInt64(pointer, 56, 1);

        memory.Dispose();
        memory.Dispose();   // 두 번째 해제는 메모리를 다시 풀지 않는다(이중 해제 시 프로세스가 깨진다).
        // This instance is built from the IntPtr overload and must also hold a non-zero pointer.
        using var other = new SafeGlobalIntPtr(new IntPtr(8));
        Assert.NotEqual(IntPtr.Zero, (IntPtr)other);
    }
}
