using System.Buffers;

namespace ElviLor.Enc.Net.Tests;

public class ByteOrderTests
{
    [Fact]
    public void OrderingReversesEachUnitOverMemoryAndSequence()
    {
        byte[] bytes = [0, 1, 2, 3, 4, 5, 6, 7, 8];
        byte[] expected = [5, 4, 3, 2, 8, 7, 6];   // 4바이트 단위 뒤집기, 남은 3바이트도 뒤집힘

        Assert.Equal(expected, new Memory<byte>(bytes).Ordering(2, 4, false));
        Assert.Equal(bytes[2..], new Memory<byte>(bytes).Ordering(2, 4, true));

        var first = new Segment(bytes.AsMemory(0, 4));
        var last = first.Append(bytes.AsMemory(4));
        var sequence = new ReadOnlySequence<byte>(first, 0, last, last.Memory.Length);
        Assert.Equal(expected, sequence.Ordering(2, 4, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => sequence.Ordering(10, 4, false));
    }

    [Fact]
    public void SwapReversesBytes()
    {
        Assert.Equal((ushort)0x3412, EndianUtil.Swap((ushort)0x1234));
        Assert.Equal(0x78563412, EndianUtil.Swap(0x12345678));
        Assert.Equal(0x0807060504030201UL, EndianUtil.Swap(0x0102030405060708UL));
        Assert.Equal(1.5f, EndianUtil.Swap(EndianUtil.Swap(1.5f)));
        Assert.Equal(BitConverter.Int64BitsToDouble(EndianUtil.Swap(BitConverter.DoubleToInt64Bits(2.5))), EndianUtil.Swap(2.5));
    }

    private sealed class Segment : ReadOnlySequenceSegment<byte>
    {
        public Segment(ReadOnlyMemory<byte> memory) => Memory = memory;

        public Segment Append(ReadOnlyMemory<byte> memory)
        {
            var next = new Segment(memory) { RunningIndex = RunningIndex + Memory.Length };
            Next = next;
            return next;
        }
    }
}
