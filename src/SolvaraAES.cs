using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// AES-256 (CBC, PKCS7) with the game's own key, as text: the cipher text is base64 and the
/// vector a 16-character string. Server calls send a fresh vector beside the data; the
/// one-argument forms carry the vector as the first 16 characters of their text.
/// </summary>
public class SolvaraAES
{
	private const string KEY = "Sv7#pQ2!mLr9@Xc4&Bw6^Tn1*Hd8%Gz3";
	private const int IV_LENGTH = 16;
	private const string IV_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

	private static readonly SolvaraAES _instance = new SolvaraAES();

	public static SolvaraAES Instance
	{
		get { return _instance; }
	}

	/// <summary>
	/// A new random vector of letters and digits, safe to send as a form field.
	/// </summary>
	public string GenerateEncryptionVectorString()
	{
		char[] iv = new char[IV_LENGTH];
		for (int i = 0; i < iv.Length; i++)
			iv[i] = IV_CHARS[RandomNumberGenerator.GetInt32(IV_CHARS.Length)];
		return new string(iv);
	}

	public string Encrypt(string data, string iv)
	{
		using (Aes aes = CreateAes())
		{
			byte[] plain = Encoding.UTF8.GetBytes(data);
			return Convert.ToBase64String(aes.EncryptCbc(plain, Encoding.UTF8.GetBytes(iv)));
		}
	}

	/// <summary>
	/// The plain text, or null when the text is not data encrypted with this key and vector.
	/// </summary>
	public string Decrypt(string data, string iv)
	{
		try
		{
			using (Aes aes = CreateAes())
				return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(data), Encoding.UTF8.GetBytes(iv)));
		}
		catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
		{
			return null;
		}
	}

	/// <summary>
	/// Encrypts with a fresh vector and puts the vector in front.
	/// </summary>
	public string Encrypt(string data)
	{
		string iv = GenerateEncryptionVectorString();
		return iv + Encrypt(data, iv);
	}

	public string Decrypt(string data)
	{
		if (data == null || data.Length <= IV_LENGTH)
			return null;
		return Decrypt(data.Substring(IV_LENGTH), data.Substring(0, IV_LENGTH));
	}

	private static Aes CreateAes()
	{
		Aes aes = Aes.Create();
		aes.Key = Encoding.UTF8.GetBytes(KEY);
		return aes;
	}
}
