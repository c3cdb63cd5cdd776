/*
 * Converts a string to bytes by looking up each character in a table built once from a StringTable
 * string; a character not in the table throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class ByteTextConverter {
	static ByteTextConverter() {
		// Each character's index in that string becomes its byte value, so a repeated character
		// makes ToDictionary throw.
		charValues = StringTable.yyu(24787).Select((char a, int c) => new { Char = a, Value = (byte)c }).ToDictionary(a => a.Char, a => a.Value);
	}

	public static byte[] DecodeString(string a) {
		if (a == null) {
			return null;
		}
		byte[] array = new byte[a.Length];
		int i = IntConstants.yza(0);
		while (i < array.Length) {
			array[i] = ByteTextConverter.DecodeChar(a[i]);
			i += IntConstants.yza(2);
		}
		return array;
	}

	private static byte DecodeChar(char a) {
		byte result;
		// Upper-casing the input lets lower-case input match upper-case table entries.
		if (!ByteTextConverter.charValues.TryGetValue(char.ToUpper(a), out result)) {
			throw new ArgumentException($"{StringTable.yyu(24626)}{a}", StringTable.yyu(24598));
		}
		return result;
	}

	private static readonly Dictionary<char, byte> charValues;
}
