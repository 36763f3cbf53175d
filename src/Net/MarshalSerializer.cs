/*
 * Converts objects to and from their marshalled native layout with Marshal.StructureToPtr and
 * Marshal.PtrToStructure over pinned memory. Encoding sizes the output with Marshal.SizeOf of the
 * instance and writes into an IBufferWriter. Decoding first needs one contiguous block, so
 * multi-segment input is copied into a pooled array that is returned after the read. Each decode
 * returns false when the input is shorter than the marshalled size of the target type.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net;

public class MarshalSerializer : ISerializer, IEncoder, IDecoder
{
    private static readonly MarshalSerializer _instance = new();

    private static bool TryGetPinnedMemory(ReadOnlySequence<byte> buffer, out ReadOnlyMemory<byte> memory, out byte[]? rented)
    {
        rented = null;
        // A single-segment sequence is already contiguous, so its memory is used without copying.
        if (buffer.IsSingleSegment)
        {
            memory = buffer.First;
            return true;
        }

        // checked makes a sequence longer than int.MaxValue throw OverflowException instead of
        // wrapping; the rented array may be larger than length, so memory is trimmed to exactly
        // length bytes.
        var length = checked((int)buffer.Length);
        rented = ArrayPool<byte>.Shared.Rent(length);
        buffer.CopyTo(rented);
        memory = new ReadOnlyMemory<byte>(rented, 0, length);
        return true;
    }

    private static void ReturnPinnedMemory(byte[]? rented)
    {
        if (rented != null)
            ArrayPool<byte>.Shared.Return(rented);
    }

    private static bool CopyDecodedObject(object decoded, Type sourceType, object target)
    {
        // Fields are copied only when target is a sourceType instance; otherwise SetValue could
        // not accept them.
        if (!sourceType.IsInstanceOfType(target))
            return false;

        // Walks from sourceType up to but not including object; DeclaredOnly makes each level
        // return only its own fields, private ones included, so every inherited field is copied
        // exactly once.
        for (var currentType = sourceType; currentType != null && currentType != typeof(object); currentType = currentType.BaseType)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance |
                                                         System.Reflection.BindingFlags.Public |
                                                         System.Reflection.BindingFlags.NonPublic |
                                                         System.Reflection.BindingFlags.DeclaredOnly;
            foreach (var field in currentType.GetFields(flags))
                field.SetValue(target, field.GetValue(decoded));
        }

        return true;
    }

    public static bool Serialize(object message, out IReadOnlyRentedBuffer<byte> buffer) => _instance.Encode(message, out buffer);

    public static bool Deserialize<T>(ReadOnlySequence<byte> buffer, out T source) => _instance.Decode<T>(buffer, out source);

    public bool Encode(object source, out IReadOnlyRentedBuffer<byte> buffer)
    {
        if (source == null)
        {
            buffer = RentedBuffer.Empty;
            return false;
        }

        // The writer is disposed on the false path and on an exception, so ownership passes to the
        // caller only when true is returned.
        var writer = RentedBuffer.Create<byte>(Marshal.SizeOf(source), false);
        try
        {
            if (EncodeDirect(source, writer))
            {
                buffer = writer;
                return true;
            }

            writer.Dispose();
            buffer = RentedBuffer.Empty;
            return false;
        }
        catch
        {
            writer.Dispose();
            throw;
        }
    }

    public unsafe bool EncodeDirect(object source, IBufferWriter<byte> buffer)
    {
        if (source == null)
            return false;

        var length = Marshal.SizeOf(source);
        var memory = buffer.GetMemory(length);
        if (memory.Length < length)
            return false;

        var span = memory.Span;
        // GetMemory may return more than length; clearing the first length bytes leaves zeros in
        // any bytes the marshaller does not write, such as padding.
        span[..length].Clear();

        using var handle = memory.Pin();
        // fDeleteOld is false because the destination holds freshly cleared bytes, not an earlier
        // marshalled structure whose native resources would need freeing.
        Marshal.StructureToPtr(source, (IntPtr)handle.Pointer, fDeleteOld: false);
        // Advance runs only after the structure is written, so a throwing StructureToPtr leaves
        // the writer where it was.
        buffer.Advance(length);
        return true;
    }

    public unsafe bool Decode<T>(ReadOnlySequence<byte> buffer, out T source)
    {
        // For a Nullable T the underlying struct type is marshalled, and the boxed result then
        // unboxes into T.
        var sourceType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // A buffer shorter than the marshalled size returns false without reading; any array
        // rented for a multi-segment buffer is returned here because the finally below is not
        // reached.
        if (!TryGetPinnedMemory(buffer, out var memory, out var rented) || memory.Length < Marshal.SizeOf(sourceType))
        {
            ReturnPinnedMemory(rented);
            source = default!;
            return false;
        }

        try
        {
            using var handle = memory.Pin();
            var decoded = Marshal.PtrToStructure((IntPtr)handle.Pointer, sourceType);
            if (decoded == null)
            {
                source = default!;
                return false;
            }

            source = (T)decoded;
            return true;
        }
        finally
        {
            ReturnPinnedMemory(rented);
        }
    }

    public unsafe bool Decode(ReadOnlySequence<byte> buffer, Type sourceType, out object source)
    {
        if (!TryGetPinnedMemory(buffer, out var memory, out var rented) || memory.Length < Marshal.SizeOf(sourceType))
        {
            ReturnPinnedMemory(rented);
            source = null!;
            return false;
        }

        try
        {
            using var handle = memory.Pin();
            // If marshalling yields null, source stays null and false is returned.
            source = Marshal.PtrToStructure((IntPtr)handle.Pointer, sourceType)!;
            return source != null;
        }
        finally
        {
            ReturnPinnedMemory(rented);
        }
    }

    public unsafe bool DecodeDirect(ReadOnlySequence<byte> buffer, Type sourceType, object source)
    {
        if (source == null)
            return false;

        if (!TryGetPinnedMemory(buffer, out var memory, out var rented) || memory.Length < Marshal.SizeOf(sourceType))
        {
            ReturnPinnedMemory(rented);
            return false;
        }

        try
        {
            using var handle = memory.Pin();
            var decoded = Marshal.PtrToStructure((IntPtr)handle.Pointer, sourceType);
            // Decodes into a new instance and then copies its fields into source, so the caller
            // keeps its own object reference.
            return decoded != null && CopyDecodedObject(decoded, sourceType, source);
        }
        finally
        {
            ReturnPinnedMemory(rented);
        }
    }
}
