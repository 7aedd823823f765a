using System;

/// <summary>
/// A failure that carries one of the bridge's error codes beside its message.
/// </summary>
internal class BridgeException : Exception
{
    internal readonly string Code;
    internal BridgeException(string code, string message) : base(message) { Code = code; }
}
