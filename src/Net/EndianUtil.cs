using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Net;

/// <summary>
/// 바이트 순서 변환 유틸리티
/// </summary>
public static class EndianUtil
{
    /// <summary>
    /// Both fields sit at offset 0, so a float's bits are reinterpreted as a uint without any
    /// numeric conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct UInt32SingleMap
    {
        [FieldOffset(0)]
        internal uint UInt32;
        [FieldOffset(0)]
        internal float Single;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct UInt64DoubleMap
    {
        [FieldOffset(0)]
        internal ulong UInt64;
        [FieldOffset(0)]
        internal double Double;
    }

    /// <summary>
    /// uint16_t
    /// </summary>
    public static ushort Swap(ushort val)
        => (ushort)(((val & 0xFF00) >> 8) | ((val & 0x00FF) << 8));

    /// <summary>
    /// int16_t
    /// </summary>
    public static short Swap(short val)
        => (short)Swap((ushort)val);

    /// <summary>
    /// uint32_t
    /// </summary>
    public static uint Swap(uint val)
    {
        // Swaps the halves first, then the bytes within each half: 0x11223344 becomes 0x33441122,
        // then 0x44332211.
        val = (val >> 16) | (val << 16);
        val = ((val & 0xFF00FF00U) >> 8) | ((val & 0x00FF00FFU) << 8);
        return val;
    }

    /// <summary>
    /// int32_t
    /// </summary>
    public static int Swap(int val)
        => (int)Swap((uint)val);

    /// <summary>
    /// uint64_t
    /// </summary>
    public static ulong Swap(ulong val)
    {
        // Three passes swap the 32-bit, then 16-bit, then 8-bit groups, reversing all eight bytes.
        val = (val >> 32) | (val << 32);
        val = ((val & 0xFFFF0000FFFF0000U) >> 16) | ((val & 0x0000FFFF0000FFFFU) << 16);
        val = ((val & 0xFF00FF00FF00FF00U) >> 8) | ((val & 0x00FF00FF00FF00FFU) << 8);
        return val;
    }

    /// <summary>
    /// int64_t
    /// </summary>
    public static long Swap(long val)
        => (long)Swap((ulong)val);

    /// <summary>
    /// float
    /// </summary>
    public static float Swap(float val)
    {
        // The result is meant only as raw bits to write out; as a number it is usually unrelated
        // to val.
        var map = new UInt32SingleMap() { Single = val };

        map.UInt32 = Swap(map.UInt32);
        return map.Single;
    }

    /// <summary>
    /// double
    /// </summary>
    public static double Swap(double val)
    {
        var map = new UInt64DoubleMap() { Double = val };

        map.UInt64 = Swap(map.UInt64);
        return map.Double;
    }

    /// <summary>
    /// uint16_t - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static ushort ToBigEndian(this ushort value)
        => BinaryPrimitives.ReverseEndianness(value);

    /// <summary>
    /// int16_t - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static short ToBigEndian(this short value)
        => BinaryPrimitives.ReverseEndianness(value);

    /// <summary>
    /// uint32_t - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static uint ToBigEndian(this uint value)
        => BinaryPrimitives.ReverseEndianness(value);

    /// <summary>
    /// int32_t - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static int ToBigEndian(this int value)
        => BinaryPrimitives.ReverseEndianness(value);

    /// <summary>
    /// uint64_t - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static ulong ToBigEndian(this ulong value)
        => BinaryPrimitives.ReverseEndianness(value);

    /// <summary>
    /// int64_t - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static long ToBigEndian(this long value)
        => BinaryPrimitives.ReverseEndianness(value);

    /// <summary>
    /// float - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static float ToBigEndian(this float value)
    {
        var map = new UInt32SingleMap() { Single = value };

        // Reverses unconditionally, as the integer overloads do; the host byte order is not
        // checked.
        map.UInt32 = BinaryPrimitives.ReverseEndianness(map.UInt32);
        return map.Single;
    }

    /// <summary>
    /// double - BinaryPrimitives 기반 (BigEndian)
    /// </summary>
    public static double ToBigEndian(this double value)
    {
        var map = new UInt64DoubleMap() { Double = value };

        map.UInt64 = BinaryPrimitives.ReverseEndianness(map.UInt64);
        return map.Double;
    }
}
