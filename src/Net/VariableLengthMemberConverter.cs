/*
 * Base for converters whose values have no fixed size. Each member takes a fixed slot: alignment
 * padding, a 4-byte count and a byte budget from MarshalAs SizeConst, so SizeOf, Write and Read
 * agree on layout whatever the value. Subclasses supply ToBytes and FromBytes; this class handles
 * the value type and arrays of it, where each element carries its own 4-byte length inside the
 * budget. Write throws when payloads exceed the budget, while Read clamps bad counts and lengths
 * and falls back to default values.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net;

/// <summary>
/// 길이가 값에 따라 달라지는 멤버 converter의 기반 클래스이다.
/// payload 경계를 알 수 있도록 값마다 바이트 길이 접두와 함께 기록하며, 멤버 단위로 SizeConst(바이트 예산)를 강제한다.
/// </summary>
public abstract class VariableLengthMemberConverter : IBinaryMemberConverter
{
    private const int LengthPrefixSize = 4;

    protected abstract Type ValueType { get; }

    public bool CanConvert(Type type, MemberInfo member)
        => type == ValueType || (type.IsArray && type.GetElementType() == ValueType);

    /// <summary>
    /// The size added does not depend on the value; e.g. size 5, align 8 and SizeConst 16 give 5 +
    /// 3 + 4 + 16 = 28.
    /// </summary>
    public void SizeOf(Type type, MemberInfo member, int align, bool isDefaultAlign, ref int size)
    {
        size += Padding(size, align);
        size += LengthPrefixSize + GetBudget(member);
    }

    public int Write(IBufferWriter<byte> buffer, Type type, object value, MemberInfo member, int align, bool isDefaultAlign, bool isLittleEndian, System.Text.Encoding encoding, ref int currentPosition)
    {
        ArgumentNullException.ThrowIfNull(type, nameof(type));

        var start = currentPosition;
        var budget = GetBudget(member);
        var isArray = type.IsArray;
        var array = isArray ? value as Array : null;
        // A null single value becomes an empty payload and a null array yields no payloads, so
        // both write a count of 0.
        var payloads = isArray ? ToPayloads(array, encoding) : [value == null ? [] : ToBytes(value, encoding)];
        // The prefix holds the element count for arrays but the byte length for a single value.
        var count = isArray ? payloads.Length : payloads[0].Length;

        currentPosition += BinaryUtil.UpdatePadding(buffer, Padding(currentPosition, align));
        WriteInt32(buffer.GetSpan(LengthPrefixSize), count, isLittleEndian);
        buffer.Advance(LengthPrefixSize);
        currentPosition += LengthPrefixSize;

        // The whole budget is reserved and zeroed, so bytes past the last payload are zero and the
        // member always takes budget bytes.
        var region = buffer.GetSpan(budget)[..budget];
        region.Clear();
        var offset = 0;
        foreach (var payload in payloads)
        {
            if (isArray)
            {
                // Each array element needs its own 4-byte length inside the budget; e.g. payloads
                // of 2 and 1 bytes use 4 + 2 + 4 + 1 = 11 bytes, which fits a budget of 16.
                Require(offset + LengthPrefixSize + payload.Length <= budget, budget);
                WriteInt32(region[offset..], payload.Length, isLittleEndian);
                offset += LengthPrefixSize;
            }
            else
            {
                Require(payload.Length <= budget, budget);
            }

            payload.CopyTo(region[offset..]);
            offset += payload.Length;
        }

        buffer.Advance(budget);
        currentPosition += budget;
        // Returns all bytes consumed, padding included.
        return currentPosition - start;
    }

    public int Read(ReadOnlySequence<byte> buffer, Type type, object target, MemberInfo member, int align, bool isDefaultAlign, bool isLittleEndian, System.Text.Encoding encoding, ref int offset)
    {
        ArgumentNullException.ThrowIfNull(type, nameof(type));
        ArgumentNullException.ThrowIfNull(member, nameof(member));

        var start = offset;
        var budget = GetBudget(member);
        // Padding, prefix and budget are consumed in the same order Write emitted them.
        offset += Padding(offset, align);

        var count = ReadInt32(buffer, offset, isLittleEndian);
        offset += LengthPrefixSize;

        var region = new byte[budget];
        buffer.Slice(offset, budget).CopyTo(region);
        // Advances by the full budget even when the payload was shorter, keeping later members at
        // the offsets Write used.
        offset += budget;

        member.SetValue(target, type.IsArray
            ? ReadElements(region, count, isLittleEndian, encoding)
            : ReadSingle(region, count, encoding));
        return offset - start;
    }

    /// <summary>
    /// 멤버에 부여된 SizeConst(전송 바이트 예산)를 반환한다. 미지정(0 이하) 시 호출 측에서 예외로 처리한다.
    /// </summary>
    protected static int GetSizeConst(MemberInfo? member)
        => Math.Max(member?.GetCustomAttribute<MarshalAsAttribute>()?.SizeConst ?? 0, 0);

    private static int Padding(int position, int align)
    {
        // Alignment is capped at the 4-byte prefix size; e.g. position 5 with align 8 gives -5 & 3
        // = 3 padding bytes, reaching 8. An align of 0 or 1 adds no padding.
        var value = align <= 1 ? 1 : Math.Min(LengthPrefixSize, align);
        return value > 1 ? -position & (value - 1) : 0;
    }

    private static void WriteInt32(Span<byte> destination, int value, bool isLittleEndian)
    {
        if (isLittleEndian)
            BinaryPrimitives.WriteInt32LittleEndian(destination, value);
        else
            BinaryPrimitives.WriteInt32BigEndian(destination, value);
    }

    private static int ReadInt32(ReadOnlySpan<byte> source, bool isLittleEndian)
        => isLittleEndian ? BinaryPrimitives.ReadInt32LittleEndian(source) : BinaryPrimitives.ReadInt32BigEndian(source);

    private static int ReadInt32(ReadOnlySequence<byte> buffer, int offset, bool isLittleEndian)
    {
        Span<byte> span = stackalloc byte[LengthPrefixSize];
        // Copied to a stack buffer because the 4 prefix bytes may span two sequence segments.
        buffer.Slice(offset, LengthPrefixSize).CopyTo(span);
        return ReadInt32(span, isLittleEndian);
    }

    private int GetBudget(MemberInfo? member)
    {
        var budget = GetSizeConst(member);
        // A missing MarshalAs or a SizeConst of 0 leaves no budget, and the member is rejected
        // with NotSupportedException.
        if (budget <= 0)
            throw new NotSupportedException($"'{ValueType}' 멤버는 길이가 값에 따라 달라지므로 MarshalAs(SizeConst = 바이트 예산)가 필요합니다.");

        return budget;
    }

    private void Require(bool fits, int budget)
    {
        if (!fits)
            throw new InvalidOperationException($"'{ValueType}' 값이 MarshalAs SizeConst({budget}바이트) 예산을 초과합니다.");
    }

    /// <summary>
    /// Value used for a missing value: a zero-initialized instance for value types, null for
    /// reference types.
    /// </summary>
    private object? CreateDefault() => ValueType.IsValueType ? Activator.CreateInstance(ValueType) : null;

    private byte[][] ToPayloads(Array? array, System.Text.Encoding encoding)
    {
        if (array == null) return [];

        var result = new byte[array.Length][];
        for (var index = 0; index < result.Length; index++)
        {
            var item = array.GetValue(index);
            result[index] = item == null ? [] : ToBytes(item, encoding);
        }

        return result;
    }

    private object? ReadSingle(ReadOnlySpan<byte> region, int length, System.Text.Encoding encoding)
    {
        // A length of zero or one larger than the budget gives the default instead of calling
        // FromBytes.
        if (length <= 0 || length > region.Length) return CreateDefault();
        return FromBytes(region[..length], encoding);
    }

    private Array ReadElements(byte[] region, int count, bool isLittleEndian, System.Text.Encoding encoding)
    {
        // Each element needs at least its 4-byte prefix, so count is clamped to budget / 4; a
        // budget of 16 allows at most 4 elements.
        var maxCount = region.Length / LengthPrefixSize;
        var result = Array.CreateInstance(ValueType, Math.Clamp(count, 0, maxCount));
        var offset = 0;
        for (var index = 0; index < result.Length; index++)
        {
            if (offset + LengthPrefixSize > region.Length) break;
            var length = ReadInt32(region.AsSpan(offset), isLittleEndian);
            offset += LengthPrefixSize;
            // A truncated prefix or an out-of-range length stops decoding, and later slots keep
            // the defaults from Array.CreateInstance.
            if (length < 0 || length > region.Length - offset) break;

            var value = length > 0
                ? FromBytes(region.AsSpan(offset, length), encoding)
                : null;
            // A zero-length element is stored as CreateDefault's value.
            result.SetValue(value ?? CreateDefault(), index);
            offset += length;
        }

        return result;
    }

    /// <summary>
    /// 값의 네이티브 표현을 반환한다.
    /// </summary>
    protected abstract byte[] ToBytes(object value, System.Text.Encoding encoding);

    /// <summary>
    /// 네이티브 표현으로부터 값을 복원한다.
    /// </summary>
    protected abstract object FromBytes(ReadOnlySpan<byte> payload, System.Text.Encoding encoding);
}
