/*
 * Combines Bluetooth and display state into one on, off or unknown value.
 */
namespace Remocon.Core;

/// <summary>どちらかが切れていればオフ、両方入っていればオン、ほかは分からない（null）</summary>
public static class RemoconPower
{
    public static bool? IsOn(bool? bluetoothOn, bool? displayOn, bool? bluetoothAvailable = null)
    {
        // When Bluetooth is known to be unavailable, only the display state counts, even if it is
        // null.
        if (bluetoothAvailable == false) return displayOn;
        if (bluetoothOn == false || displayOn == false) return false;
        if (bluetoothOn == true && displayOn == true) return true;
        return null;
    }
}
