using System.Buffers;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net.Tests;

public enum Color : short { Red = 1, Blue = 7 }

public class Inner
{
    public int A;
    public short B;
}

public class Sample
{
    public byte U8;
    public int I32;
    public long I64;
    public double F64;
    public Color Color;
    public bool Flag;
    public char Letter;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
    public string Name = "";
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public int[] Values = new int[3];
    public Inner Inner = new();
    public DateTime When;
    public Version Version = new(0, 0);
    public IPAddress? Address;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public BigInteger Big;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public Uri? Link;
}

public struct Point2 { public short X, Y; }

/// <summary>Point2를 X, Y 순서의 big-endian 4바이트로 쓰는 테스트용 변환기.</summary>
public sealed class Point2Converter : IBinaryTypeConverter
{
    public Type TargetType => typeof(Point2);
    public int Size => 4;
    public void Write(Span<byte> destination, object value)
    {
        var p = (Point2)value;
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(destination, p.X);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(destination[2..], p.Y);
    }
    public object Read(ReadOnlySpan<byte> source) => new Point2
    {
        X = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(source),
        Y = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(source[2..]),
    };
}

public class WithPoint
{
    public byte Tag;
    public Point2 At;
}

public class BinarySerializerTests
{
    private static Sample NewSample() => new()
    {
        U8 = 200, I32 = -123456, I64 = long.MaxValue - 5, F64 = 3.25, Color = Color.Blue, Flag = true, Letter = 'Z',
        Name = "hello", Values = [1, -2, 3], Inner = new Inner { A = 42, B = -7 },
        When = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), Version = new Version(1, 2, 3, 4),
        Address = IPAddress.Parse("fe80::1%3"), Big = BigInteger.Parse("-123456789012345678901"),
        Link = new Uri("https://example.org/a"),
    };

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, true)]
    [InlineData(0, false)]
    public void RoundTripsEveryMemberKind(int align, bool littleEndian)
    {
        var serializer = new BinarySerializer(align, littleEndian);
        var sample = NewSample();

        Assert.True(serializer.Encode(sample, out var buffer));
        using (buffer)
        {
            Assert.Equal(serializer.Size(typeof(Sample)), buffer!.ReadableBytes);
            Assert.True(serializer.Decode<Sample>(buffer.ReadOnlySequence, out var copy));
            Assert.NotNull(copy);
            Assert.Equal((sample.U8, sample.I32, sample.I64, sample.F64, sample.Color, sample.Flag, sample.Letter),
                (copy.U8, copy.I32, copy.I64, copy.F64, copy.Color, copy.Flag, copy.Letter));
            Assert.Equal(sample.Name, copy.Name);
            Assert.Equal(sample.Values, copy.Values);
            Assert.Equal((42, (short)-7), (copy.Inner.A, copy.Inner.B));
            Assert.Equal(sample.When, copy.When);
            Assert.Equal(sample.Version, copy.Version);
            Assert.Equal(sample.Address, copy.Address);
            Assert.Equal(sample.Address!.ScopeId, copy.Address!.ScopeId);
            Assert.Equal(sample.Big, copy.Big);
            Assert.Equal(sample.Link, copy.Link);
        }
    }

    [Fact]
    public void BufferOfWrongLengthDecodesToFalse()
    {
        var serializer = new BinarySerializer();
        Assert.True(serializer.Encode(NewSample(), out var buffer));
        using (buffer)
        {
            var shorter = buffer!.ReadOnlySequence.Slice(0, buffer.ReadableBytes - 1);
            Assert.False(serializer.Decode<Sample>(shorter, out _));
            Assert.False(serializer.Decode(shorter, typeof(Sample), out _));
        }
    }

    [Fact]
    public void RegisteredConverterIsUsedForItsType()
    {
        BinaryUtil.RegisterConverter(new Point2Converter());
        var serializer = new BinarySerializer(1);

        Assert.True(serializer.Encode(new WithPoint { Tag = 9, At = new Point2 { X = 0x0102, Y = -2 } }, out var buffer));
        using (buffer)
        {
            Assert.Equal(new byte[] { 9, 0x01, 0x02, 0xFF, 0xFE }, buffer!.WrittenSpan.ToArray());
            Assert.True(serializer.Decode<WithPoint>(buffer.ReadOnlySequence, out var copy));
            Assert.Equal((short)0x0102, copy!.At.X);
            Assert.Equal((short)-2, copy.At.Y);
        }
    }
}
