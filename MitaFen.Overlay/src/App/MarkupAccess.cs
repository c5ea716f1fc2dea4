namespace App;

internal static class MarkupAccess
{
    /// <summary>Reads one hidden markup string through its accessor.</summary>
    internal static string Read(Func<string> accessor) => accessor();
}
