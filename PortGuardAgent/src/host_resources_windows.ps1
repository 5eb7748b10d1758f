# Inventory collector run by ControlWorker.CollectHost (Windows PowerShell 5.1): prints one HostResources
# JSON object with CPU load and physical memory; on an error, a message on stderr and exit 1.
$ErrorActionPreference = 'Stop'
try {
    $processors = @(Get-CimInstance -ClassName Win32_Processor)
    $os = Get-CimInstance -ClassName Win32_OperatingSystem
    $totalBytes = [long]$os.TotalVisibleMemorySize * 1024
    $availableBytes = [long]$os.FreePhysicalMemory * 1024
    [ordered]@{
        collected_at = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ss.fffffffZ', [Globalization.CultureInfo]::InvariantCulture)
        status       = 'ok'
        cpu          = [ordered]@{
            percent = [double]($processors | Measure-Object -Property LoadPercentage -Average).Average
            cores   = [int]($processors | Measure-Object -Property NumberOfCores -Sum).Sum
        }
        memory       = [ordered]@{
            total_bytes     = $totalBytes
            used_bytes      = $totalBytes - $availableBytes
            available_bytes = $availableBytes
        }
    } | ConvertTo-Json -Depth 5 -Compress
}
catch {
    [Console]::Error.WriteLine("Host resources collection failed: $($_.Exception.Message)")
    exit 1
}
