// Stand-in: the number table that the obfuscated build hid from readers. None of its values is
// known or decoded here; every entry asked for throws, naming the entry.
internal static class IntConstants
{
	public static int yza(int entry) => Get(entry);

	public static int Get(int entry) => throw new NotSupportedException($"Number table entry {entry} is hidden and not available.");
}
