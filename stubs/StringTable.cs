// Stand-in: the string table that the obfuscated build hid from readers. None of its values is
// known or decoded here; every entry asked for throws, naming the entry.
internal static class StringTable
{
	public static string yyu(int entry) => Get(entry);

	public static string Get(int entry) => throw new NotSupportedException($"String table entry {entry} is hidden and not available.");
}
