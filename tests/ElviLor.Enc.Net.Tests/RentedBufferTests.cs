namespace ElviLor.Enc.Net.Tests;

public class RentedBufferTests
{
    [Fact]
    public void ResizableBufferGrowsPastItsFirstCapacity()
    {
        using var buffer = RentedBuffer.Create<byte>(4, true);
        var first = buffer.Capacity;
        var data = Enumerable.Range(0, first + 10).Select(i => (byte)i).ToArray();

        data.CopyTo(buffer.GetSpan(data.Length));
        buffer.Advance(data.Length);

        Assert.True(buffer.Capacity > first);
        Assert.Equal(data, buffer.WrittenSpan.ToArray());
    }

    [Fact]
    public void AsReadOnlySharesBytesAndHoldsAReferenceUntilReleased()
    {
        var buffer = (WritableRentedBuffer<byte>)RentedBuffer.Create<byte>(8);
        new byte[] { 1, 2, 3 }.CopyTo(buffer.GetSpan(3));
        buffer.Advance(3);

        var view = buffer.AsReadOnly();
        Assert.Equal(2, buffer.ReferenceCount);
        Assert.Equal(new byte[] { 1, 2, 3 }, view.WrittenSpan.ToArray());
        buffer.GetSpan(1)[0] = 4;
        buffer.Advance(1);
        Assert.Equal(3, view.WrittenSpan[2]);
        var copy = buffer.ArraySegment.Array;
        buffer[0] = 7;
        Assert.Equal((7, 1), (buffer[0], view.WrittenSpan[0]));
        Assert.Same(copy, buffer.ArraySegment.Array);
        buffer.Reset();
        buffer.Write(new byte[] { 9, 9 });
        Assert.Equal(new byte[] { 9, 9 }, buffer.WrittenSpan.ToArray());
        Assert.Equal(new byte[] { 1, 2, 3 }, view.WrittenSpan.ToArray());

        Assert.False(buffer.Release());
        Assert.Equal(1, buffer.ReferenceCount);
        Assert.Equal(new byte[] { 1, 2, 3 }, view.WrittenSpan.ToArray());
        Assert.True(view.Release());
        Assert.Equal(0, buffer.ReferenceCount);
        Assert.Throws<ObjectDisposedException>(() => buffer.GetSpan());
    }

    [Fact]
    public void FixedBufferRefusesToGrow()
    {
        using var buffer = RentedBuffer.Create<byte>(16, false);
        buffer.Advance(buffer.Capacity);

        Assert.Throws<ArgumentException>(() => buffer.GetSpan(1));
    }
}
