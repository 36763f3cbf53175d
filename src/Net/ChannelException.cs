namespace ElviLor.Enc.Net;

/// <summary>
/// Channel I/O와 승인된 그룹 조건에서 사용하는 공통 예외.
/// </summary>
public class ChannelException : Exception
{
    /// <inheritdoc/>
    public ChannelException() { }
    /// <inheritdoc/>
    public ChannelException(string? message) : base(message) { }
    /// <inheritdoc/>
    public ChannelException(string? message, Exception? innerException) : base(message, innerException) { }
    /// <inheritdoc/>
    public ChannelException(Exception? innerException) : base(null, innerException) { }
}
