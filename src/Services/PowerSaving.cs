namespace SELVEZO.MediaStudio.Services;

public static class PowerSaving
{
    /// <summary>True when running on battery with a low or critical charge.</summary>
    public static bool IsLowBattery()
    {
        var status = System.Windows.Forms.SystemInformation.PowerStatus;
        // Unknown is 255, which has the Low and Critical bits set too.
        return status.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline
            && status.BatteryChargeStatus != System.Windows.Forms.BatteryChargeStatus.Unknown
            && (status.BatteryChargeStatus & (System.Windows.Forms.BatteryChargeStatus.Low | System.Windows.Forms.BatteryChargeStatus.Critical)) != 0;
    }
}
