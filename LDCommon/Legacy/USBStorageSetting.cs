namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>The meter's TAG_USB_STORAGE setting: how a USB stick is used.</summary>
    public enum USBStorageSetting
    {
        Off = 0,
        Primary
    }
}
