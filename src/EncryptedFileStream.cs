using System.IO;

/// <summary>
/// A text file kept encrypted with SolvaraAES (the vector in front of the cipher text).
/// </summary>
public static class EncryptedFileStream
{
	public static void Write(string path, string content)
	{
		string folder = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(folder))
			Directory.CreateDirectory(folder);
		File.WriteAllText(path, SolvaraAES.Instance.Encrypt(content));
	}

	/// <summary>
	/// The decrypted text, or null when the file is missing or cannot be decrypted.
	/// </summary>
	public static string Read(string path)
	{
		if (!File.Exists(path))
			return null;
		return SolvaraAES.Instance.Decrypt(File.ReadAllText(path));
	}
}
