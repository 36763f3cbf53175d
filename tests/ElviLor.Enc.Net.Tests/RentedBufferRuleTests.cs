using System.Buffers;

namespace ElviLor.Enc.Net.Tests;

public class RentedBufferRuleTests
{
    [Fact]
    public void WriteAtAnIndexExtendsAndResetClears()
    {
        using var buffer = new WritableRentedBuffer<byte>(8, true, 64);
        buffer.Write(new byte[] { 1, 2 });
        buffer.Write(new byte[] { 9 }, 0);
        Assert.Equal(2, buffer.WriterIndex);
        buffer.Write(new byte[] { 5, 6 }, 4);
        Assert.Equal(6, buffer.WriterIndex);
        Assert.Equal(new byte[] { 9, 2 }, buffer.WrittenSpan[..2].ToArray());
        Assert.Equal(new byte[] { 5, 6 }, buffer.WrittenSpan[4..].ToArray());
        buffer.SetReaderIndex(3);
        buffer.WriteAtOffset(new byte[] { 7 });
        Assert.Equal(7, buffer[3]);
        Assert.Equal(6, buffer[^1]);
        buffer[^2] = 8;
        Assert.Equal(8, buffer[4]);

        buffer.Reset();
        Assert.Equal((0, 0), (buffer.ReaderIndex, buffer.WriterIndex));
        Assert.Equal(0, buffer.GetSpan(6)[4]);
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer[^1]);
    }

    [Fact]
    public void IndexesAndCapacityRefuseOutOfRangeValues()
    {
        using var buffer = new WritableRentedBuffer<byte>(16, true, 64);
        buffer.Write(new byte[] { 1, 2, 3, 4 });

        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.ShrinkTo(3));
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.ShrinkTo(65));
        Assert.True(buffer.ShrinkTo(4));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer.WrittenSpan.ToArray());
        Assert.Throws<InvalidOperationException>(() => buffer.GetSpan(100));

        Assert.False(buffer.SetReaderIndex(-1));
        Assert.False(buffer.SetReaderIndex(5));
        Assert.True(buffer.SetReaderIndex(2));
        Assert.False(buffer.SetWriterIndex(1));
        Assert.False(buffer.SetWriterIndex(buffer.Capacity + 1));
        Assert.Equal((2, 4), (buffer.ReaderIndex, buffer.WriterIndex));

        Assert.Equal(new byte[] { 2, 3 }, buffer[1..3].ToArray());
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer[2..6]);
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer[^5]);
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Advance(-1));
        Assert.Throws<InvalidOperationException>(() => buffer.Advance(buffer.Capacity));
    }

    [Fact]
    public void ReleaseFreesOnceAndTheEmptySingletonSurvives()
    {
        var buffer = RentedBuffer.Create(new byte[] { 1 });
        Assert.True(buffer.Release());
        Assert.False(buffer.Release());
        Assert.Equal(0, buffer.ReferenceCount);
        Assert.True(buffer.IsDisposed);
        Assert.Throws<ObjectDisposedException>(() => buffer.Retain());
        Assert.Throws<ObjectDisposedException>(() => buffer.WrittenSpan.Length);

        var empty = RentedBuffer.Empty;
        Assert.False(empty.Release());
        empty.Dispose();
        Assert.Equal(int.MaxValue, empty.ReferenceCount);
        Assert.Equal(int.MaxValue, empty.Retain());
        Assert.False(empty.IsDisposed);
        Assert.True(empty.WrittenSpan.IsEmpty);
    }

    [Fact]
    public void ReadOnlyAdvanceRefusesMoreThanItsReadableBytes()
    {
        using var buffer = RentedBuffer.Create(new ReadOnlySequence<byte>(new byte[] { 1, 2, 3 }));
        Assert.Equal(new byte[] { 1, 2, 3 }, buffer.WrittenSpan.ToArray());
        buffer.Advance(2);
        Assert.Equal((2, 1), (buffer.ReaderIndex, buffer.ReadableBytes));
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Advance(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Advance(-1));
        buffer.Advance(1);
        Assert.True(buffer.IsEndOfBuffer);
        Assert.False(buffer.IsReadable);
    }
}
