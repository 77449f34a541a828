/*
 * Holds only the time limit for confirming that Bluetooth came on.
 */
namespace Remocon.Core;

/// <summary>Bluetooth を入れたあと、入ったことを確かめる長さ</summary>
public static class BluetoothOnRule
{
    public static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(5);
}
