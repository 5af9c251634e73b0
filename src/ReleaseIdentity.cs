using System;
using System.IO;

namespace Galnelia.Windows;

internal sealed record ReleaseIdentity(Version Version, byte[] PublicKey)
{
	/// <summary>
	/// Expects a header line such as "GALNELIA_LAUNCHER[1.4.0]", which gives version 1.4.0, then a
	/// line holding a base64 public key.
	/// </summary>
	internal static ReleaseIdentity Read()
	{
		using Stream stream = typeof(ReleaseIdentity).Assembly.GetManifestResourceStream("Galnelia.ReleaseIdentity")
			?? throw new InvalidOperationException("O launcher foi compilado sem identidade de atualização.");
		using var reader = new StreamReader(stream);
		string header = reader.ReadLine() ?? "";
		byte[] key = Convert.FromBase64String(reader.ReadLine() ?? "");
		// Ed25519 public keys are exactly 32 bytes.
		if (key.Length != 32 || !header.StartsWith("GALNELIA_LAUNCHER[", StringComparison.Ordinal) ||
			!header.EndsWith(']') || !Version.TryParse(header["GALNELIA_LAUNCHER[".Length..^1], out Version? version))
		{
			throw new InvalidDataException("Identidade do launcher inválida.");
		}
		return new ReleaseIdentity(version!, key);
	}
}
