/// <summary>
/// Pins UsbStorageTarget.Classify: only a disk-drive class, in any case, on a USB path is taken. A
/// USBSTOR id gives "USBSTOR" and a SCSI id with a USB parent gives "UASPStor"; a blank id, no USB
/// parent, or a USB parent listed after 24 others gives null.
/// </summary>
public class UsbStorageTargetTests
{
    [Fact]
    public void ClassifyTakesOnlyDiskDrivesOnAUsbPath()
    {
        Assert.Null(UsbStorageTarget.Classify("Volume", @"USBSTOR\DISK&VEN_X", []));
        Assert.Null(UsbStorageTarget.Classify("DiskDrive", " ", [@"USB\VID_1234"]));
        Assert.Equal("USBSTOR", UsbStorageTarget.Classify("diskdrive", @"usbstor\Disk&Ven_X", []));
        Assert.Equal("UASPStor", UsbStorageTarget.Classify("DiskDrive", @"SCSI\Disk&Ven_X", [@"SCSI\ROOT", @"usb\VID_1234"]));
        Assert.Null(UsbStorageTarget.Classify("DiskDrive", @"SCSI\Disk&Ven_X", [@"PCI\VEN_8086"]));
        Assert.Null(UsbStorageTarget.Classify("DiskDrive", @"SCSI\Disk&Ven_X", Enumerable.Repeat(@"PCI\VEN_8086", 24).Append(@"USB\VID_1234")));
    }
}
