namespace ElviLor.Enc.Net;

/// <summary>
/// 레코딩 세팅
/// </summary>
public interface IRecorderSetting
{
    /// <summary>
    /// 레코더 출력 경로
    /// </summary>
    string RecordingPath { get; }

    /// <summary>
    /// 레코딩을 오직 N회만 작동할지 여부
    /// </summary>
    bool IsRecordingCount { get; }

    /// <summary>
    /// 레코딩할 횟수
    /// </summary>
    int RecordingCount { get; }
}
