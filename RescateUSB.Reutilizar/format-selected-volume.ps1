# Formateador controlado de RescateUSB.Reutilizar: comprueba que el disco de la solicitud confirmada
# sigue siendo la misma USB, la borra y crea un único volumen exFAT con la letra pedida.
# Escribe en stdout solo {"VolumePath": "\\?\Volume{GUID}\"}; ante cualquier fallo, el mensaje va a stderr y sale con 1.
param([Parameter(Mandatory = $true)][string]$RequestPath)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
try {
    $request = Get-Content -LiteralPath $RequestPath -Raw -Encoding UTF8 | ConvertFrom-Json
    $target = $request.Target
    $disk = Get-Disk -Number $target.Number
    if ([string]$disk.BusType -ne 'USB' -or [string]$disk.UniqueId -ne $target.UniqueId -or [long]$disk.Size -ne [long]$target.Size -or $disk.IsBoot -or $disk.IsSystem) {
        throw 'El disco ya no es la USB confirmada o es de arranque/sistema. No se formatea.'
    }
    if ([string]$disk.PartitionStyle -ne 'RAW') { Clear-Disk -Number $disk.Number -RemoveData -RemoveOEM -Confirm:$false }
    Initialize-Disk -Number $disk.Number -PartitionStyle MBR | Out-Null
    $partition = New-Partition -DiskNumber $disk.Number -UseMaximumSize -DriveLetter ([char]$request.DriveLetter)
    $volume = Format-Volume -Partition $partition -FileSystem exFAT -Confirm:$false -Force
    [Console]::Out.Write((@{ VolumePath = [string]$volume.Path } | ConvertTo-Json -Compress))
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
