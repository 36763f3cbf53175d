using System;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// <see cref="IItemHandler{TIn}"/>을 위한 람다 기반 구현 타입입니다.
/// </summary>
public record ActionHandler<TIn>(string Name, Func<TIn, Task> Handler) : IItemHandler<TIn>
{
    /// <inheritdoc/>
    public Task ProcessAsync(TIn input) => Handler(input);
}
