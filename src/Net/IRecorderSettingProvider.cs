namespace ElviLor.Enc.Net;

/// <summary>
/// 레코더 셋팅 제공 인터페이스
/// </summary>
public interface IRecorderSettingProvider
{
    /// <summary>
    /// 레코더 셋팅 가져오기
    /// </summary>
    /// <param name="unit"></param>
    /// <returns></returns>
    IRecorderSetting GetSetting(IRecordingUnit unit);

    /// <summary>
    /// 갱신 문의
    /// </summary>
    /// <param name="unit"></param>
    Task UpdateSettingAsync(IRecordingUnit unit);

    /// <summary>
    /// 레코더마다 열쇠를 가지고 있음
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    Task InitializeAsync(string key);
}
