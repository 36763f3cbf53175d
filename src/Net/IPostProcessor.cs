namespace ElviLor.Enc.Net;

/// <summary>
/// 후처리 객체
/// </summary>
public interface IPostProcessor
{
    /// <summary>
    /// 도메인 데이터를 설정한 이후 후처리 핸들링
    /// </summary>
    /// <param name="sample">도메인 데이터</param>
    /// <param name="domain"></param>
    /// <returns></returns>
    object Handle(object sample, int domain);
}

/// <summary>
/// 후처리 객체와 유틸 기능
/// </summary>
public interface IPostProcessorWithTypeUtil : IPostProcessor
{
    /// <summary>
    /// Both take object, so value-type samples arrive boxed; GetDomain reads what SetDomain writes.
    /// </summary>
    object SetDomain(object sample, int domain);

    int GetDomain(object sample);
}
