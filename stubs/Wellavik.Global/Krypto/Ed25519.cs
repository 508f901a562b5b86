// Stellvertreter für Wellavik.Global.Krypto.Ed25519 aus der Bibliothek Wellavik.Global des Herstellers,
// die keine Paketquelle anbietet. Reicht an Ed25519 (RFC 8032) aus dem Paket BouncyCastle.Cryptography weiter.
using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032.Ed25519;

namespace Wellavik.Global.Krypto;

/// <summary>Ed25519-Signaturen (RFC 8032).</summary>
public static class Ed25519
{
	/// <summary>Schreibt den öffentlichen Schlüssel (32 Byte) zum geheimen Schlüssel nach <paramref name="oeffentlich"/>.</summary>
	public static void OeffentlicherSchluessel(ReadOnlySpan<byte> geheim, Span<byte> oeffentlich) =>
		Rfc8032.GeneratePublicKey(geheim, oeffentlich);

	/// <summary>Schreibt die Signatur (64 Byte) der Nachricht nach <paramref name="signatur"/>.</summary>
	public static void Signiere(ReadOnlySpan<byte> geheim, ReadOnlySpan<byte> nachricht, Span<byte> signatur) =>
		Rfc8032.Sign(geheim, nachricht, signatur);

	/// <summary>Ob die Signatur zur Nachricht und zum öffentlichen Schlüssel passt; ein Schlüssel oder eine
	/// Signatur falscher Länge passt nie.</summary>
	public static bool Pruefe(ReadOnlySpan<byte> oeffentlich, ReadOnlySpan<byte> nachricht, ReadOnlySpan<byte> signatur) =>
		oeffentlich.Length == Rfc8032.PublicKeySize && signatur.Length == Rfc8032.SignatureSize
		&& Rfc8032.Verify(signatur, oeffentlich, nachricht);
}
