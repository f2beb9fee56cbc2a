# Stand-in for Windows' Checkpoint-Computer (System Restore): each requested restore point is added
# to $GARTEMEX_HOST/RestorePoints.json. While $GARTEMEX_HOST/SystemProtectionOff exists it refuses, as
# Windows does when System Protection is turned off.
Import-Module (Join-Path $PSScriptRoot '../HostState/HostState.psm1')

function Checkpoint-Computer {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Description, [string]$RestorePointType = 'APPLICATION_INSTALL')
    if (Test-Path -LiteralPath (Get-HostStatePath 'SystemProtectionOff')) { throw 'System Protection is turned off for the system drive.' }
    $points = @(Read-HostState 'RestorePoints.json' { }) + [pscustomobject]@{ Description = $Description; RestorePointType = $RestorePointType; CreationTime = (Get-Date).ToString('s') }
    Save-HostState 'RestorePoints.json' $points
}

Export-ModuleMember -Function Checkpoint-Computer
