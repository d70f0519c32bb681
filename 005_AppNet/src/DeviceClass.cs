namespace App.Net
{
    /// <summary>
    /// The device classes the udev monitor reports: whole SCSI disks (udev subsystem scsi_disk)
    /// and block devices (subsystem block).
    /// </summary>
    public enum DeviceClass
    {
        ScsiDisk,
        Block
    }
}
