namespace System.Runtime.CompilerServices;

/// <summary>Für <c>init</c> und Records unter netstandard2.0: dort fehlt dieser Typ, den der C#-Übersetzer verlangt.</summary>
internal static class IsExternalInit
{
}
