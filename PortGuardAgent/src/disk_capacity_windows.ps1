# Inventory collector run by ControlWorker.CollectDisk (Windows PowerShell 5.1): prints one DiskCapacity
# JSON object with every local fixed volume that has a size; on an error, a message on stderr and exit 1.
$ErrorActionPreference = 'Stop'
try {
    $mountPoints = @(Get-CimInstance -ClassName Win32_MountPoint)
    $volumes = New-Object System.Collections.Generic.List[object]
    foreach ($volume in Get-CimInstance -ClassName Win32_Volume -Filter 'DriveType = 3') {
        if (-not $volume.Capacity) { continue }
        $paths = New-Object System.Collections.Generic.List[string]
        foreach ($mount in $mountPoints) {
            if ($mount.Volume.DeviceID -eq $volume.DeviceID) { $paths.Add([string]$mount.Directory.Name) }
        }
        $volumes.Add([ordered]@{
            volume_id       = [string]$volume.DeviceID
            # Volumes of one capacity group share one pool of space; a Windows volume shares its space
            # with no other, so each volume is a group of its own.
            capacity_group  = [string]$volume.DeviceID
            label           = [string]$volume.Label
            mount_points    = $paths
            filesystem      = [string]$volume.FileSystem
            total_bytes     = [long]$volume.Capacity
            used_bytes      = [long]$volume.Capacity - [long]$volume.FreeSpace
            available_bytes = [long]$volume.FreeSpace
        })
    }
    [ordered]@{
        collected_at = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ss.fffffffZ', [Globalization.CultureInfo]::InvariantCulture)
        status       = 'ok'
        volumes      = $volumes
    } | ConvertTo-Json -Depth 5 -Compress
}
catch {
    [Console]::Error.WriteLine("Disk capacity collection failed: $($_.Exception.Message)")
    exit 1
}
