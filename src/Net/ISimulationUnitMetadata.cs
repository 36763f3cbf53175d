namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 유닛 메타데이터
/// </summary>
public interface ISimulationUnitMetadata
{
    /// <summary>
    /// 유닛 이름
    /// </summary>
    string UnitName { get; }

    /// <summary>
    /// 입력 타입
    /// </summary>
    Type InputType { get; }

    /// <summary>
    /// 출력 타입
    /// </summary>
    Type OutputType { get; }
}
