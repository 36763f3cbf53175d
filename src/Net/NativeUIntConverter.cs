using System.Buffers.Binary;

namespace ElviLor.Enc.Net;

/// <summary>
/// native 부호 없는 정수를 64비트 little-endian 바이트로 변환하는 converter이다.
/// </summary>
public sealed class NativeUIntConverter : IBinaryTypeConverter
{
    public Type TargetType => typeof(nuint);
    public int Size => 8;

    /// <summary>
    /// Always 8 bytes, so 32-bit and 64-bit processes share one layout; on 32-bit, Read truncates.
    /// </summary>
    public void Write(Span<byte> destination, object value) => BinaryPrimitives.WriteUInt64LittleEndian(destination, (nuint)value);

    public object Read(ReadOnlySpan<byte> source) => (nuint)BinaryPrimitives.ReadUInt64LittleEndian(source);
}
