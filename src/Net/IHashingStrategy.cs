namespace ElviLor.Enc.Net;

/// <summary>
/// Hash 전략 인터페이스
/// </summary>
/// <typeparam name="T"></typeparam>
public interface IHashingStrategy<in T> : IEqualityComparer<T>
{
    /// <summary>
    /// Hash 코드 생성
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    int HashCode(T obj);
}
