namespace ElviLor.Enc.Net;

/// <summary>
/// Uri 멤버를 원본 문자열 기준 UTF-8 바이트로 변환하는 converter이다.
/// OriginalString 기준 보존이 주목적이라 명시적으로 UTF-8을 사용한다(인코딩 정책 설정의 영향을 받지 않음).
/// </summary>
public sealed class UriBinaryConverter : VariableLengthMemberConverter
{
    protected override Type ValueType => typeof(Uri);

    protected override byte[] ToBytes(object value, System.Text.Encoding encoding)
        => System.Text.Encoding.UTF8.GetBytes(((Uri)value).OriginalString);

    /// <summary>
    /// RelativeOrAbsolute lets relative strings round-trip; the encoding argument is ignored in
    /// both directions.
    /// </summary>
    protected override object FromBytes(ReadOnlySpan<byte> payload, System.Text.Encoding encoding)
        => new Uri(System.Text.Encoding.UTF8.GetString(payload), UriKind.RelativeOrAbsolute);
}
