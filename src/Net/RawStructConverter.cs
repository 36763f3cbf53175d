/*
 * Copies an unmanaged value's in-memory bytes, in the machine's native layout and byte order, to
 * and from a span of Unsafe.SizeOf<T> bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net;

/// <summary>
/// 비관리형 값 타입을 고정 길이의 원시 바이트로 변환하는 기본 converter이다.
/// </summary>
public sealed class RawStructConverter<T> : IBinaryTypeConverter where T : unmanaged
{
    public Type TargetType => typeof(T);
    public int Size => Unsafe.SizeOf<T>();

    public void Write(Span<byte> destination, object value)
    {
        if (destination.Length < Unsafe.SizeOf<T>())
            throw new ArgumentException("대상 버퍼가 타입 크기보다 작습니다.", nameof(destination));

        // WriteUnaligned lets destination start at any byte offset.
        Unsafe.WriteUnaligned(ref MemoryMarshal.GetReference(destination), (T)value);
    }

    public object Read(ReadOnlySpan<byte> source) => MemoryMarshal.Read<T>(source);
}
