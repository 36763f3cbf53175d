namespace ElviLor.Enc.Net;

/// <summary>
/// 시리얼라이져 (인코더 + 디코더)
/// </summary>
public interface ISerializer : IEncoder, IDecoder
{
}
