# Stand-in for the Windows ScheduledTasks module: the tasks live in $GARTEMEX_HOST/ScheduledTasks.json,
# seeded on first use with Windows tasks that the Heavy Windows Task Debloater preset and the
# debloat package's telemetry list name.
Import-Module (Join-Path $PSScriptRoot '../HostState/HostState.psm1')

function Read-Tasks {
    Read-HostState 'ScheduledTasks.json' {
        $w = '\Microsoft\Windows\'
        foreach ($t in @(("${w}Application Experience\", 'Microsoft Compatibility Appraiser', $true), ("${w}Application Experience\", 'ProgramDataUpdater', $true),
            ("${w}Application Experience\", 'StartupAppTask', $true), ("${w}Application Experience\", 'PcaPatchDbTask', $true), ("${w}Autochk\", 'Proxy', $true),
            ("${w}Customer Experience Improvement Program\", 'Consolidator', $true), ("${w}Customer Experience Improvement Program\", 'UsbCeip', $true),
            ("${w}Defrag\", 'ScheduledDefrag', $true), ("${w}DiskDiagnostic\", 'Microsoft-Windows-DiskDiagnosticDataCollector', $true), ("${w}Feedback\Siuf\", 'DmClient', $true),
            ("${w}Maps\", 'MapsUpdateTask', $true), ("${w}Windows Error Reporting\", 'QueueReporting', $false), ('\Microsoft\XblGameSave\', 'XblGameSaveTask', $true))) {
            [pscustomobject]@{ TaskPath = $t[0]; TaskName = $t[1]; Enabled = $t[2] }
        }
    }
}

function ConvertTo-Task($t) { [pscustomobject]@{ TaskPath = $t.TaskPath; TaskName = $t.TaskName; State = $(if ($t.Enabled) { 'Ready' } else { 'Disabled' }); Settings = [pscustomobject]@{ Enabled = [bool]$t.Enabled } } }

function Get-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$TaskName, [Parameter(Position = 1)][string]$TaskPath)
    $found = @(Read-Tasks | Where-Object { (-not $TaskPath -or $_.TaskPath -eq $TaskPath) -and (-not $TaskName -or $_.TaskName -eq $TaskName) })
    if (($TaskName -or $TaskPath) -and -not $found) { Write-Error "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskPath$TaskName'."; return }
    foreach ($t in $found) { ConvertTo-Task $t }
}

function Set-TaskEnabled([string]$TaskName, [string]$TaskPath, [bool]$Enabled) {
    $tasks = Read-Tasks
    $task = $tasks | Where-Object { $_.TaskName -eq $TaskName -and (-not $TaskPath -or $_.TaskPath -eq $TaskPath) } | Select-Object -First 1
    if (-not $task) { Write-Error "The system cannot find the file specified. ($TaskPath$TaskName)"; return }
    $task.Enabled = $Enabled; Save-HostState 'ScheduledTasks.json' $tasks; ConvertTo-Task $task
}

function Enable-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string]$TaskName, [Parameter(Position = 1, ValueFromPipelineByPropertyName)][string]$TaskPath)
    process { Set-TaskEnabled $TaskName $TaskPath $true }
}

function Disable-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string]$TaskName, [Parameter(Position = 1, ValueFromPipelineByPropertyName)][string]$TaskPath)
    process { Set-TaskEnabled $TaskName $TaskPath $false }
}

Export-ModuleMember -Function Get-ScheduledTask, Enable-ScheduledTask, Disable-ScheduledTask
