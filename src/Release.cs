/*
 * Parses and validates a signed update manifest for the game client. Verify checks an Ed25519
 * signature over the raw bytes before deserializing them with web-style JSON options. It then
 * rejects any manifest whose product, version, executable, file entries or launcher update break
 * its rules. Paths must pass ValidRelative and are compared case-insensitively through Paths, and
 * ObjectKey maps a hex hash to a sharded storage key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using ZstdSharp;

namespace Galnelia.Windows;

internal sealed record ZstdObject(long Size, string Sha256);

/// <summary>
/// Verify accepts a non-empty Force or Merge only on a Once file, and Zstd is left out of written
/// JSON when null.
/// </summary>
internal sealed record GameFile(
	string Path,
	long Size,
	string Sha256,
	bool Once,
	string Force,
	string Merge,
	[property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] ZstdObject Zstd = null);

internal sealed record LauncherRelease(string Version, string Path, string Sha256, long Size);

internal sealed record Release(
	string Product,
	string Version,
	string Executable,
	DateTimeOffset CreatedAt,
	string Notes,
	LauncherRelease Launcher,
	long TotalSize,
	GameFile[] Files)
{
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	internal static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

	internal static Release Verify(byte[] body, byte[] signature, byte[] publicKey)
	{
		var verifier = new Ed25519Signer();
		verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
		verifier.BlockUpdate(body, 0, body.Length);
		// The signature is checked before deserializing, so unsigned bytes never reach the JSON
		// parser, and Ed25519 signatures must be exactly 64 bytes.
		if (signature.Length != 64 || !verifier.VerifySignature(signature))
		{
			throw new InvalidDataException("A assinatura da atualização é inválida.");
		}
		Release release = JsonSerializer.Deserialize<Release>(body, Json)
			?? throw new InvalidDataException("Manifesto de atualização vazio.");
		if (release.Product != "galnelia-client" || string.IsNullOrWhiteSpace(release.Version) ||
			!SafePath(release.Executable) || release.Files == null || release.TotalSize < 0)
		{
			throw new InvalidDataException("Manifesto de atualização inválido.");
		}
		// With the case-insensitive comparer, "Game.exe" and "game.exe" count as duplicates, and
		// Add returning false rejects the manifest.
		var paths = new HashSet<string>(Paths);
		foreach (GameFile file in release.Files)
		{
			// A compressed copy must be non-empty, strictly smaller than the file, and hashed
			// differently from the uncompressed bytes.
			if (file is null || !SafePath(file.Path) || !paths.Add(file.Path) || file.Size < 0 || !HashValid(file.Sha256) ||
				(file.Zstd != null && (file.Zstd.Size <= 0 || file.Zstd.Size >= file.Size || !HashValid(file.Zstd.Sha256) || file.Zstd.Sha256 == file.Sha256)) ||
				(!file.Once && (!string.IsNullOrEmpty(file.Force) || !string.IsNullOrEmpty(file.Merge))))
			{
				throw new InvalidDataException("O manifesto contém um arquivo inválido.");
			}
		}
		// The executable must be listed as a file that is not marked Once.
		if (!release.Files.Any(file => Paths.Equals(file.Path, release.Executable) && !file.Once))
		{
			throw new InvalidDataException("O executável do jogo não consta no manifesto.");
		}
		// The launcher path must equal its own content key, e.g. hash "ab…" must sit at
		// "objects/ab/ab…".
		if (release.Launcher is { } update && (!System.Version.TryParse(update.Version, out _) || update.Size <= 0 ||
			!HashValid(update.Sha256) || update.Path != ObjectKey(update.Sha256)))
		{
			throw new InvalidDataException("Atualização do launcher inválida.");
		}
		return release;
	}

	internal static string ObjectKey(string hash) => $"objects/{hash[..2]}/{hash}";
	/// <summary>
	/// Only lowercase hex is accepted, so an uppercase hash fails here rather than mismatching
	/// later.
	/// </summary>
	private static bool HashValid(string hash) => hash?.Length == 64 && hash.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
	internal static bool SafePath(string path) => ValidRelative(path, false);

	internal static bool ValidRelative(string path, bool allowMetadata)
	{
		if (string.IsNullOrEmpty(path) || path.Contains('\\'))
		{
			return false;
		}
		string[] components = path.Split('/');
		for (int index = 0; index < components.Length; index++)
		{
			string component = components[index];
			// Empty components mean leading, trailing or doubled slashes. Only an exact ".galnelia"
			// first component gets past the reserved prefix, and only with allowMetadata.
			if (component.Length == 0 || component.EndsWith('.') || component.EndsWith(' ') ||
				component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
				component.StartsWith(".galnelia", StringComparison.OrdinalIgnoreCase) && (!allowMetadata || index != 0 || component != ".galnelia"))
			{
				return false;
			}
			// Only the text before the first dot is checked, so "nul.txt" and "con.tar.gz" are
			// rejected as device names, as are "COM1" and "LPT²".
			string stem = component.Split('.')[0].ToUpperInvariant();
			if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
				stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) &&
				(char.IsDigit(stem[3]) || stem[3] is '¹' or '²' or '³'))
			{
				return false;
			}
		}
		return true;
	}
}
