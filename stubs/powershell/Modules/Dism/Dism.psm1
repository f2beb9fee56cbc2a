# Stand-in for the optional-feature cmdlets of the Windows Dism module: the feature states live in
# $GARTEMEX_HOST/OptionalFeatures.json, seeded on first use with the features the debloat package
# and its resets name, all Disabled.
Import-Module (Join-Path $PSScriptRoot '../HostState/HostState.psm1')

function Read-OptionalFeatures { Read-HostState 'OptionalFeatures.json' { foreach ($n in 'Microsoft-Windows-Subsystem-Linux', 'VirtualMachinePlatform', 'Containers-DisposableClientVM') { [pscustomobject]@{ FeatureName = $n; State = 'Disabled' } } } }

function Get-WindowsOptionalFeature {
    [CmdletBinding()]
    param([switch]$Online, [string]$FeatureName = '*')
    $found = @(Read-OptionalFeatures | Where-Object FeatureName -like $FeatureName)
    if (-not $found) { Write-Error "Feature name $FeatureName is unknown."; return }
    $found
}

function Set-OptionalFeatureState([string[]]$FeatureName, [string]$State) {
    $all = Read-OptionalFeatures
    foreach ($n in $FeatureName) {
        $f = $all | Where-Object FeatureName -eq $n
        if (-not $f) { Write-Error "Feature name $n is unknown."; return }
        $f.State = $State
    }
    Save-HostState 'OptionalFeatures.json' $all
    [pscustomobject]@{ Online = $true; RestartNeeded = $false }
}

function Enable-WindowsOptionalFeature {
    [CmdletBinding()]
    param([switch]$Online, [string[]]$FeatureName, [switch]$All, [switch]$NoRestart)
    Set-OptionalFeatureState $FeatureName 'Enabled'
}

function Disable-WindowsOptionalFeature {
    [CmdletBinding()]
    param([switch]$Online, [string[]]$FeatureName, [switch]$NoRestart)
    Set-OptionalFeatureState $FeatureName 'Disabled'
}

Export-ModuleMember -Function Get-WindowsOptionalFeature, Enable-WindowsOptionalFeature, Disable-WindowsOptionalFeature
