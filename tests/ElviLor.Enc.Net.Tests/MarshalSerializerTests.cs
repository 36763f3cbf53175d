using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net.Tests;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Header
{
    public ushort Id;
    public int Length;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] Code;
}

public class MarshalSerializerTests
{
    [Fact]
    public void SequentialStructRoundTrips()
    {
        var header = new Header { Id = 0xBEEF, Length = 1234, Code = [1, 2, 3, 4] };

        Assert.True(MarshalSerializer.Serialize(header, out var buffer));
        using (buffer)
        {
            Assert.Equal(Marshal.SizeOf<Header>(), buffer.ReadableBytes);
            Assert.Equal(new byte[] { 0xEF, 0xBE }, buffer.WrittenSpan[..2].ToArray());
            Assert.True(MarshalSerializer.Deserialize<Header>(buffer.ReadOnlySequence, out var copy));
            Assert.Equal(header.Id, copy.Id);
            Assert.Equal(header.Length, copy.Length);
            Assert.Equal(header.Code, copy.Code);
        }
    }
}
