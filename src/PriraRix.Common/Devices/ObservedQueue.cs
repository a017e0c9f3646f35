namespace PriraRix.Common.Devices;

/// <summary>
/// Observed print-queue fact: a queue's name and the host it prints to.
/// <c>Host</c>, not <c>Name</c>, identifies the physical device — queue names
/// change across model/firmware variants (e.g. "C3830-1", "C3830-2") while
/// the host stays stable.
/// </summary>
/// <param name="Name">
/// Queue name — e.g. "C3830-1". Use for display and queue-set comparison,
/// not as a device identity.
/// </param>
/// <param name="Host">
/// Host extracted from the queue's port — e.g. "10.0.0.191".
/// </param>
public readonly record struct ObservedQueue(string Name, string Host);
