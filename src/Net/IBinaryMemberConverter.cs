/*
 * Declares a per-member binary converter: CanConvert selects the members it handles, SizeOf
 * updates a size passed by reference, and Write and Read move a shared position or offset passed
 * by reference.
 */
using System.Buffers;
using System.Reflection;
using System.Text;

namespace ElviLor.Enc.Net;

/// <summary>
/// 바이너리 변환 구현체
/// </summary>
public interface IBinaryMemberConverter
{
    bool CanConvert(Type type, MemberInfo member);

    void SizeOf(Type type, MemberInfo member, int align, bool isDefaultAlign, ref int size);

    int Write(
        IBufferWriter<byte> buffer, Type type, object value, MemberInfo member, int align, bool isDefaultAlign,
        bool isLittleEndian, Encoding encoding, ref int currentPosition);

    int Read(
        ReadOnlySequence<byte> buffer, Type type, object target, MemberInfo member, int align, bool isDefaultAlign,
        bool isLittleEndian, Encoding encoding, ref int offset);
}
