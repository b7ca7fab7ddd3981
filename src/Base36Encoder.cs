/// <summary>
/// Numbers as base-36 text (0-9, A-Z) and a short check for referral codes: a code is
/// Base36Encode(id) + Hash(id), where the hash starts with '-' so decoding stops in front of it.
/// </summary>
public static class Base36Encoder
{
	private const string DIGITS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
	private const char HASH_MARK = '-';

	public static string Base36Encode(ulong value)
	{
		string text = string.Empty;
		do
		{
			text = DIGITS[(int)(value % 36)] + text;
			value /= 36;
		}
		while (value > 0);
		return text;
	}

	/// <summary>
	/// Reads the base-36 digits at the start of the text (either case) up to the first other
	/// character, e.g. the hash mark.
	/// </summary>
	public static ulong Base36Decode(string text)
	{
		ulong value = 0;
		foreach (char c in text.ToUpperInvariant())
		{
			int digit = DIGITS.IndexOf(c);
			if (digit < 0)
				break;
			value = value * 36 + (ulong)digit;
		}
		return value;
	}

	/// <summary>
	/// '-' and two base-36 check digits worked out from the id.
	/// </summary>
	public static string Hash(ulong value)
	{
		ulong mixed = (value ^ 0x5DEECE66DUL) * 0x9E3779B97F4A7C15UL;
		string check = Base36Encode((mixed >> 40) % (36 * 36));
		return HASH_MARK + check.PadLeft(2, '0');
	}

	/// <summary>
	/// True when the text is digits followed by the hash of the number they spell.
	/// </summary>
	public static bool HashCheck(string code)
	{
		int mark = code.IndexOf(HASH_MARK);
		if (mark <= 0 || mark > 13)
			return false;
		string digits = code.Substring(0, mark).ToUpperInvariant();
		foreach (char c in digits)
		{
			if (DIGITS.IndexOf(c) < 0)
				return false;
		}
		return string.Equals(code.Substring(mark).ToUpperInvariant(), Hash(Base36Decode(digits)));
	}
}
