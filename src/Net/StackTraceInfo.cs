using System.Diagnostics;

namespace ElviLor.Enc.Net;

/// <summary>
/// StackFrame
/// </summary>
/// <param name="FileName"></param>
/// <param name="LineNumber"></param>
/// <param name="ClassName"></param>
/// <param name="FuncName"></param>
/// <returns></returns>
public record StackTraceInfo(string FileName, int LineNumber, string ClassName, string FuncName)
{

    /// <summary>
    /// StackFrame 정보 추출
    /// </summary>
    /// <param name="skipFrames">호출 스택 레벨 0 : 현재 위치, 1 : 호출 위치, 2 : 호출한 클래스의 호출 위치</param>
    /// <returns></returns>
    public static StackTraceInfo Extract(int skipFrames = 2)
    {
        // Frame 0 is Extract itself, so the default 2 skips Extract and its direct caller; true
        // requests file and line data.
        StackFrame sf = new(skipFrames, true);
        // The method can be null when skipFrames exceeds the stack depth, hence the fallbacks.
        var funcName = sf.GetMethod()?.Name ?? "";
        var className = sf.GetMethod()?.ReflectedType?.Name ?? "";
        var fileName = sf.GetFileName() ?? "";
        // Without debug symbols the file name is empty and the line number is 0.
        var lineNumber = sf.GetFileLineNumber();

        return new StackTraceInfo(fileName, lineNumber, className, funcName);
    }

    /// <summary>
    /// 문자열로 변환
    /// </summary>
    /// <returns></returns>
    public override string ToString() => $"[({FileName}:{LineNumber}) => ({ClassName}:{FuncName})]";
}
