namespace PriraRix.Snmp.Snmp;

/// <summary>
/// Received a syntactically valid SNMP response, but the agent reported an
/// error (noSuchName, authorizationError, etc.).
/// </summary>
public sealed class SnmpProtocolException : Exception
{
    /// <summary>SNMP error-status code.</summary>
    public int ErrorStatus { get; }

    /// <summary>Index into the VarBind list that triggered the error (1-based, 0 = none).</summary>
    public int ErrorIndex { get; }

    /// <summary>
    /// These constructors leave ErrorStatus and ErrorIndex at 0, so a zero status here cannot be
    /// told apart from an agent-reported one.
    /// </summary>
    public SnmpProtocolException(string message) : base(message) { }
    public SnmpProtocolException(string message, Exception inner) : base(message, inner) { }

    public SnmpProtocolException(int errorStatus, int errorIndex, string message)
        : base(message)
    {
        ErrorStatus = errorStatus;
        ErrorIndex = errorIndex;
    }
}
