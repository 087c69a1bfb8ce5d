namespace App.Translation;

internal sealed class AllocationExpiredException : Exception
{
    /// <summary>
    /// The message says the original selection is no longer available.
    /// </summary>
    internal AllocationExpiredException() : base("Исходное выделение больше недоступно.")
    {
    }
}
