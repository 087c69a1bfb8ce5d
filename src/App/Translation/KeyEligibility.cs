namespace App.Translation;

internal static class KeyEligibility
{
    /// <summary>
    /// The modifier keys whose state the keyboard router follows: Shift, Ctrl, Alt and Win, in
    /// their generic and left/right forms.
    /// </summary>
    internal static bool IsTrackedKey(int virtualKey) => virtualKey is 16 or 17 or 18 or 91 or 92 or (>= 160 and <= 165);
}
