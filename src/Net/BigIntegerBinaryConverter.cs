using System.Numerics;

namespace ElviLor.Enc.Net;

/// <summary>
/// BigInteger 계열 멤버를 .NET two's complement little-endian 바이트로 변환하는 converter이다.
/// </summary>
public sealed class BigIntegerBinaryConverter : VariableLengthMemberConverter
{
    protected override Type ValueType => typeof(BigInteger);

    protected override byte[] ToBytes(object value, System.Text.Encoding encoding) => ((BigInteger)value).ToByteArray();

    /// <summary>
    /// isUnsigned false matches ToByteArray's signed output, so 128, written as 0x80 0x00, reads
    /// back as 128.
    /// </summary>
    protected override object FromBytes(ReadOnlySpan<byte> payload, System.Text.Encoding encoding)
        => new BigInteger(payload, isUnsigned: false, isBigEndian: false);
}
