/*
 * An exception type whose only addition is a fixed message set by its parameterless constructor.
 */
namespace App.Translation;

internal sealed class SelectionExpiredException : Exception
{
    internal SelectionExpiredException() : base("Исходное выделение больше недоступно.")
    {
    }
}
