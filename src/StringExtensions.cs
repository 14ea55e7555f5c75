namespace DirectInputToXInput;

// .NET Framework 4.8 にない string.Contains(string, StringComparison) を補う
internal static class StringExtensions
{
    public static bool Contains(this string text, string value, StringComparison comparisonType)
    {
        return text.IndexOf(value, comparisonType) >= 0;
    }
}
