namespace Remocon.Core;

/// <summary>メニュー右上の稲妻アイコンの条件</summary>
public static class MenuIconRule
{
    /// <summary>
    /// 電気が通っていて、Bluetooth か画面が入っている
    /// </summary>
    public static bool IsOn(bool powerOff, bool? bluetoothOn, bool? displayOn) =>
        !powerOff && RemoconPower.IsOn(bluetoothOn, displayOn, bluetoothOn.HasValue ? default(bool?) : false).GetValueOrDefault();
}
