/*
 * Encrypts and decrypts byte ranges with AES in ECB mode using a caller-supplied key, so each
 * 16-byte block is transformed on its own with no IV. The four public wrappers log and pass
 * through to transform, which builds and disposes a fresh Aes instance per call. encryptor instead
 * hands back an unpadded transform the caller keeps.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support;

public static class SOLNOTECAesEcb
{
	public static Action<string> onConsole;

	public static byte[] encrypt(byte[] key, byte[] data, bool padding = true)
	{
		onConsole?.Invoke($"[SOLNOTECAesEcb.encrypt()] - [dataLength={data?.Length ?? 0}] [padding={padding}]");

		// The whole array is taken through data.Length, so data must be non-null here even though
		// the log line tolerates null.
		return transform(key, data, 0, data.Length, true, padding);
	}
	public static byte[] encrypt(byte[] key, byte[] data, int offset, int count, bool padding = true)
	{
		onConsole?.Invoke($"[SOLNOTECAesEcb.encrypt()] - [count={count}] [offset={offset}] [padding={padding}]");

		return transform(key, data, offset, count, true, padding);
	}

	public static byte[] decrypt(byte[] key, byte[] data, bool padding = true)
	{
		onConsole?.Invoke($"[SOLNOTECAesEcb.decrypt()] - [dataLength={data?.Length ?? 0}] [padding={padding}]");

		return transform(key, data, 0, data.Length, false, padding);
	}
	public static byte[] decrypt(byte[] key, byte[] data, int offset, int count, bool padding = true)
	{
		onConsole?.Invoke($"[SOLNOTECAesEcb.decrypt()] - [count={count}] [offset={offset}] [padding={padding}]");

		return transform(key, data, offset, count, false, padding);
	}

	/// <summary>
	/// Always unpadded, so each input to the returned transform must be a multiple of 16 bytes. The
	/// transform is not disposed here.
	/// </summary>
	public static ICryptoTransform encryptor(byte[] key)
	{
		onConsole?.Invoke($"[SOLNOTECAesEcb.encryptor()] - [keyLength={key?.Length ?? 0}]");

		var aes = Aes.Create();

		aes.Mode = CipherMode.ECB;
		aes.Padding = PaddingMode.None;
		aes.Key = key;
		return aes.CreateEncryptor();
	}

	// internal
	static byte[] transform(byte[] key, byte[] data, int offset, int count, bool isEncrypting, bool padding)
	{
		onConsole?.Invoke($"[SOLNOTECAesEcb.transform()] - [count={count}] [offset={offset}] [isEncrypting={isEncrypting}] [padding={padding}]");

		using (var aes = Aes.Create())
		{
			aes.Mode = CipherMode.ECB;
			// With PKCS7, encrypting 20 bytes gives 32 and decrypting strips the padding again.
			// With None, count must be a multiple of 16 or TransformFinalBlock throws.
			aes.Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None;
			// Aes accepts 16, 24 or 32 byte keys, and other lengths throw here.
			aes.Key = key;

			using (var transform = isEncrypting ? aes.CreateEncryptor() : aes.CreateDecryptor())
			{
				return transform.TransformFinalBlock(data, offset, count);
			}
		}
	}
}
