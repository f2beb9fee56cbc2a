# Stand-in for the Win11Debloat package that GarteMex bundles, written by the project: applies the
# options of a -Config file without asking. Each selected feature's Regfiles/<RegistryKey> is
# imported with reg.exe and checked, the selected apps are removed for the chosen scope and a restore
# point is requested when asked. One line per step goes to <LogPath>/Win11Debloat.log; the exit code
# is 1 when any step failed.
param([switch]$CLI, [switch]$Silent, [string]$LogPath, [string]$Config, [switch]$CreateRestorePoint)

$ErrorActionPreference = 'Stop'
if (-not $Config) { & "$PSScriptRoot/Scripts/GUI/Show-MainWindow.ps1" }
. "$PSScriptRoot/Scripts/Helpers/Registry-PathHelpers.ps1"
. "$PSScriptRoot/Scripts/Helpers/Get-RegFileOperations.ps1"
. "$PSScriptRoot/Scripts/Features/Get-CurrentTweakState.ps1"
. "$PSScriptRoot/Scripts/Features/Telemetry-ScheduledTasks.ps1"
$script:RegfilesPath = "$PSScriptRoot/Regfiles"
$script:Features = @{}; foreach ($f in (Get-Content -LiteralPath "$PSScriptRoot/Config/Features.json" -Raw | ConvertFrom-Json).Features) { $script:Features[[string]$f.FeatureId] = $f }
$catalogApps = @{}; foreach ($a in (Get-Content -LiteralPath "$PSScriptRoot/Config/Apps.json" -Raw | ConvertFrom-Json).Apps) { $catalogApps[[string]$a.AppId] = $a }
$settings = Get-Content -LiteralPath $Config -Raw | ConvertFrom-Json
$deployment = @{}; foreach ($d in $settings.Deployment) { $deployment[[string]$d.Name] = $d.Value }
# AppRemovalScopeIndex 0 removes apps for every account, 1 for this account only.
$allUsers = $deployment['AppRemovalScopeIndex'] -eq 0
# Apps the three extra actions remove (package names, wildcards allowed).
$actions = @{ RemoveGamingApps = 'Microsoft.GamingApp', 'Microsoft.XboxGamingOverlay'; RemoveHPApps = 'AD2F1837.*'; ForceRemoveEdge = 'Microsoft.MicrosoftEdge.Stable' }
$log = Join-Path $LogPath 'Win11Debloat.log'
$script:failed = 0

function Write-Log([string]$Text) { Add-Content -LiteralPath $log -Value ((Get-Date -Format 'HH:mm:ss') + '  ' + $Text) }

function Invoke-Step([string]$Text, [scriptblock]$Action) {
    try { $notes = @(& $Action); Write-Log ('Done: ' + $Text + $(if ($notes) { ' (' + ($notes -join '; ') + ')' })) }
    catch { $script:failed++; Write-Log ('FAILED: ' + $Text + ': ' + $_.Exception.Message) }
}

function Remove-App([string]$Name) {
    $packages = @(Get-AppxPackage -Name $Name -AllUsers:$allUsers)
    foreach ($p in $packages) { Remove-AppxPackage -Package $p.PackageFullName -AllUsers:$allUsers }
    if ($allUsers) { foreach ($p in @(Get-AppxProvisionedPackage -Online | Where-Object DisplayName -like $Name)) { Remove-AppxProvisionedPackage -Online -PackageName $p.PackageName | Out-Null } }
    if (-not $packages) { "$Name was not installed" }
}

Write-Log ('Win11Debloat: ' + @($settings.Tweaks).Count + ' option(s), ' + @($settings.Apps).Count + ' app(s)' + $(if (@($settings.Apps).Count) { $(if ($allUsers) { ' for every account' } else { ' for this account' }) }))
if ($CreateRestorePoint -or $deployment['CreateRestorePoint']) { Invoke-Step 'Create a restore point' { Checkpoint-Computer -Description 'Win11Debloat' -RestorePointType MODIFY_SETTINGS } }
foreach ($tweak in @($settings.Tweaks)) {
    if (-not $tweak.Value) { continue }
    $id = [string]$tweak.Name
    $feature = $script:Features[$id]
    Invoke-Step $(if ($feature) { $feature.Label } else { $id }) {
        if ($actions.ContainsKey($id)) { foreach ($name in $actions[$id]) { Remove-App $name } }
        elseif (-not $feature) { throw "Unknown option $id." }
        elseif ($id -eq 'EnableWindowsSubsystemForLinux') { Enable-WindowsOptionalFeature -Online -FeatureName 'Microsoft-Windows-Subsystem-Linux', 'VirtualMachinePlatform' -All -NoRestart | Out-Null }
        else {
            $output = Invoke-RegExe import (Get-RegfilePath $feature.RegistryKey)
            if ($LASTEXITCODE -ne 0) { throw "reg.exe import failed: $output" }
            if (-not (Test-FeatureApplied -FeatureId $id)) { throw 'Windows did not keep the new values.' }
            if ($id -eq 'DisableTelemetry') { foreach ($task in Get-TelemetryScheduledTasks) { if (Get-ScheduledTask -TaskPath $task.Path -TaskName $task.Name -ErrorAction SilentlyContinue) { Disable-ScheduledTask -TaskPath $task.Path -TaskName $task.Name | Out-Null } } }
        }
    }
}
foreach ($appId in @($settings.Apps)) {
    $app = $catalogApps[[string]$appId]
    Invoke-Step ('Remove ' + $(if ($app) { $app.FriendlyName } else { $appId })) {
        if (-not $app) { throw "Unknown app $appId." }
        Remove-App $(if ($app.PackageName) { $app.PackageName } else { $app.AppId })
    }
}
Write-Log $(if ($script:failed) { "Finished: $script:failed step(s) failed." } else { 'Finished: every step completed.' })
exit [int]($script:failed -gt 0)
