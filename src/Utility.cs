using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Small shared helpers: rounding, unix times, text formats and callback coroutines.
/// </summary>
public static class Utility
{
	/// <summary>
	/// Cached so coroutines can wait a physics step without allocating each time.
	/// </summary>
	public static readonly WaitForFixedUpdate WaitForFixedUpdate = new UnityEngine.WaitForFixedUpdate();

	static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Rounds to the nearest whole number (halves away from zero), or up when roundUp is set.
	/// </summary>
	public static int FloatToInt(this float value, bool roundUp = false)
	{
		return roundUp ? (int)Math.Ceiling(value) : (int)Math.Round(value, MidpointRounding.AwayFromZero);
	}

	public static int DateTimeToUnixTimestamp(DateTime dateTime)
	{
		return (int)(dateTime.ToUniversalTime() - _epoch).TotalSeconds;
	}

	/// <summary>
	/// The moment in UTC; callers convert with ToLocalTime for display.
	/// </summary>
	public static DateTime UnixTimestampToDateTime(int timestamp)
	{
		return _epoch.AddSeconds(timestamp);
	}

	/// <summary>
	/// Whole UTC days since 1970, so two times on the same server day give the same number.
	/// </summary>
	public static int UnixTimeToDay(int timestamp)
	{
		return timestamp / 86400;
	}

	/// <summary>
	/// In words the two largest units ("2d 5h", "3h 7m", "4m 30s"); otherwise a clock "51:04:30"
	/// whose hours run past a day. Negative spans read as zero.
	/// </summary>
	public static string SecondsToString(int seconds, bool inWords = true)
	{
		TimeSpan span = TimeSpan.FromSeconds(Math.Max(seconds, 0));
		if (!inWords)
			return string.Format("{0:00}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
		if (span.Days > 0)
			return span.Days + "d " + span.Hours + "h";
		if (span.Hours > 0)
			return span.Hours + "h " + span.Minutes + "m";
		return span.Minutes + "m " + span.Seconds + "s";
	}

	/// <summary>
	/// 1st, 2nd, 3rd, 4th ... 11th, 12th, 13th ... 21st.
	/// </summary>
	public static string Ordinal(int number)
	{
		int lastTwo = Math.Abs(number) % 100;
		string suffix = "th";
		if (lastTwo < 11 || lastTwo > 13)
		{
			switch (lastTwo % 10)
			{
				case 1: suffix = "st"; break;
				case 2: suffix = "nd"; break;
				case 3: suffix = "rd"; break;
			}
		}
		return number + suffix;
	}

	/// <summary>
	/// Month 1 to 12 as its English name.
	/// </summary>
	public static string MonthToString(int month)
	{
		return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);
	}

	public static string ToRoman(int number)
	{
		int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
		string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
		string roman = string.Empty;
		for (int i = 0; i < values.Length; i++)
		{
			while (number >= values[i])
			{
				roman += numerals[i];
				number -= values[i];
			}
		}
		return roman;
	}

	/// <summary>
	/// Counts frame time itself instead of yielding a WaitForSeconds, so it also works when
	/// stepped by CoreGameFixedUpdateController, which ignores yielded values.
	/// </summary>
	public static IEnumerator WaitForSecondsCallBackCoroutine(float seconds, Action callback)
	{
		float elapsed = 0f;
		while (elapsed < seconds)
		{
			yield return null;
			elapsed += Time.deltaTime;
		}
		callback();
	}

	public static IEnumerator WaitForFrameCallBackCoroutine(Action callback)
	{
		yield return null;
		callback();
	}
}
