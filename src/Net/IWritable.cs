namespace ElviLor.Enc.Net;

/// <summary>
/// 쓸 수 있는 객체
/// </summary>
public interface IWritable
{
}
