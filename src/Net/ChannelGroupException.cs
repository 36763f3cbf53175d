/*
 * Carries the per-channel failures of a group-wide command as channel/exception pairs that callers
 * can enumerate; the constructor rejects a null or empty list, so the exception always holds at
 * least one failure.
 */
using System.Collections;
using System.Collections.ObjectModel;

namespace ElviLor.Enc.Net;

/// <summary>
/// 그룹 전체 명령이 하나 이상의 Channel에서 실패했을 때 발생하는 예외.
/// </summary>
public class ChannelGroupException : Exception, IEnumerable<KeyValuePair<IChannel, Exception>>
{
    private readonly ReadOnlyCollection<KeyValuePair<IChannel, Exception>> failed;

    public ChannelGroupException(IList<KeyValuePair<IChannel, Exception>> exceptions)
    {
        ArgumentNullException.ThrowIfNull(exceptions);
        if (exceptions.Count == 0)
            throw new ArgumentException("exceptions는 비어 있으면 안 됩니다.", nameof(exceptions));

        // Copied into an array, so later changes to the caller's list do not change the recorded
        // failures.
        failed = new ReadOnlyCollection<KeyValuePair<IChannel, Exception>>(exceptions.ToArray());
    }

    public IEnumerator<KeyValuePair<IChannel, Exception>> GetEnumerator() => failed.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => failed.GetEnumerator();
}
