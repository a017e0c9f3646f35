using Microsoft.Extensions.Options;

namespace PriraRix.Client.Agent.Internal;

/// <summary>
/// 런타임에 조립된 옵션을 IOptionsMonitor 로 노출한다. 변경 알림은 지원하지 않는다.
/// </summary>
internal sealed class RuntimeOptionsMonitor<T> : IOptionsMonitor<T> where T : class
{
    public RuntimeOptionsMonitor(T value) => CurrentValue = value;

    public T CurrentValue { get; }

    /// <summary>
    /// The name is ignored, so every named lookup returns the single value given at construction.
    /// </summary>
    public T Get(string? name) => CurrentValue;

    /// <summary>
    /// The listener is never stored or called, and callers get null instead of a subscription.
    /// </summary>
    public IDisposable? OnChange(Action<T, string?> listener) => null;
}
