namespace ElviLor.Enc.Net;

/// <summary>
/// Pipeline 구성 또는 Pipeline을 통한 명령 처리가 실패했을 때 발생하는 예외.
/// </summary>
public class ChannelPipelineException : Exception
{
    /// <summary>
    /// Both constructors require a message; there is no parameterless form.
    /// </summary>
    public ChannelPipelineException(string message) : base(message) { }
    public ChannelPipelineException(string message, Exception innerException) : base(message, innerException) { }
}
