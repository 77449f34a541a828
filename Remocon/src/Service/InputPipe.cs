/*
 * Defines a name and two command strings as compile-time constants.
 */
namespace Remocon.Service;

internal static class InputPipe
{
    public const string Name = "Remocon.Input";
    public const string BlockCommand = "block";
    public const string UnblockCommand = "unblock";
}
