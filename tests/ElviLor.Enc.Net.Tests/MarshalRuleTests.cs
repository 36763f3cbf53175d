using System.Buffers;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net.Tests;

[StructLayout(LayoutKind.Sequential)]
public class Record
{
    public int Id;
    public double Value;
}

public class MarshalRuleTests
{
    [Fact]
    public void ShortBuffersNullSourcesAndDirectDecoding()
    {
        var serializer = new MarshalSerializer();
        Assert.True(serializer.Encode(new Record { Id = 3, Value = 1.5 }, out var buffer));
        using (buffer)
        {
            var shorter = buffer.ReadOnlySequence.Slice(0, buffer.ReadableBytes - 1);
            Assert.False(serializer.Decode<Record>(shorter, out _));
            Assert.False(serializer.Decode(shorter, typeof(Record), out _));
            Assert.False(serializer.DecodeDirect(shorter, typeof(Record), new Record()));

            var target = new Record();
            Assert.True(serializer.DecodeDirect(buffer.ReadOnlySequence, typeof(Record), target));
            Assert.Equal((3, 1.5), (target.Id, target.Value));
            Assert.True(serializer.Decode(buffer.ReadOnlySequence, typeof(Record), out var boxed));
            Assert.Equal(3, ((Record)boxed).Id);
        }

        Assert.False(serializer.Encode(null!, out var empty));
        Assert.Same(RentedBuffer.Empty, empty);
        Assert.False(serializer.EncodeDirect(null!, new ArrayBufferWriter<byte>()));
    }
}
