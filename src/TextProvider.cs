/// <summary>
/// Has one method, GetText, which returns an empty string and keeps no state.
/// </summary>
internal class TextProvider
{
    public string GetText()
    {
        return "";
    }
}
