namespace ElviLor.Enc.Net;

/// <summary>
/// 아이템 핸들러
/// </summary>
/// <typeparam name="TIn"></typeparam>
public interface IItemHandler<TIn>
{
    /// <summary>
    /// 핸들러 이름
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// 아이템 처리
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    Task ProcessAsync(TIn input);
}
