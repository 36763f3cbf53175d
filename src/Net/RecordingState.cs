namespace ElviLor.Enc.Net;

/// <summary>
/// 레코딩 상태
/// </summary>
public enum RecordingState
{
}
