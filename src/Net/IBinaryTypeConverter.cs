namespace ElviLor.Enc.Net;

/// <summary>
/// 타입별 바이너리 <see cref="Byte"/> 변환 구현체
/// <remarks>
/// struct 및 class 등 별도 타입에 대한 변환
/// </remarks>
/// </summary>
public interface IBinaryTypeConverter
{
    /// <summary>
    /// Type handled by this converter; Size gives the byte count Write and Read use.
    /// </summary>
    Type TargetType { get; }

    /// <summary>
    /// 변환 바이트 수
    /// </summary>
    int Size { get; }

    /// <summary>
    /// 바이터 쓰기
    /// </summary>
    /// <param name="destination"></param>
    /// <param name="value"></param>
    void Write(Span<byte> destination, object value);

    /// <summary>
    /// 바이터 읽기
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    object Read(ReadOnlySpan<byte> source);
}
