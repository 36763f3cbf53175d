/*
 * Writes a Version as four little-endian int32 fields in 16 bytes and rebuilds it with as many
 * components as were defined.
 */
using System.Buffers.Binary;

namespace ElviLor.Enc.Net;

/// <summary>
/// Version을 Major/Minor/Build/Revision 네 개의 32비트 little-endian 정수로 변환하는 converter이다.
/// </summary>
public sealed class VersionConverter : IBinaryTypeConverter
{
    public Type TargetType => typeof(Version);
    public int Size => 16;

    public void Write(Span<byte> destination, object value)
    {
        var version = (Version)value;
        BinaryPrimitives.WriteInt32LittleEndian(destination, version.Major);
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..], version.Minor);
        // Build and Revision are -1 when the Version does not define them, so a two-part 1.2 is
        // written as 1, 2, -1, -1.
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], version.Build);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], version.Revision);
    }

    public object Read(ReadOnlySpan<byte> source)
    {
        // Major and minor are clamped at 0 because the Version constructors throw on negative
        // components.
        var major = Math.Max(BinaryPrimitives.ReadInt32LittleEndian(source), 0);
        var minor = Math.Max(BinaryPrimitives.ReadInt32LittleEndian(source[4..]), 0);
        var build = BinaryPrimitives.ReadInt32LittleEndian(source[8..]);
        var revision = BinaryPrimitives.ReadInt32LittleEndian(source[12..]);

        // A negative build means only two parts were defined, so 1, 2, -1, -1 reads back as 1.2; a
        // negative revision alone gives three parts.
        if (build < 0)
            return new Version(major, minor);

        return revision >= 0
            ? new Version(major, minor, build, revision)
            : new Version(major, minor, build);
    }
}
