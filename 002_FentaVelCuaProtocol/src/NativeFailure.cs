namespace FentaVel.Cua.Protocol;

/// <summary>A protocol failure whose <see cref="Code"/> tells callers which rule refused the request.</summary>
public sealed class NativeFailure(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
