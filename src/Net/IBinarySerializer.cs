namespace ElviLor.Enc.Net;

/// <summary>
/// 바이너리 시리얼라이져
/// </summary>
public interface IBinarySerializer : ISerializer
{
    /// <summary>
    /// 현재 타입의 바이트 수 (메모리 정렬 방식 고려)
    /// </summary>
    /// <returns></returns>
    int Size(Type type);
}
