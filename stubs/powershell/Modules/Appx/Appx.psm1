# Stand-in for the Windows Appx module (and the Dism provisioned-package cmdlets): the packages live
# in $GARTEMEX_HOST/AppxPackages.json, each installed for this account (Installed) and/or staged for
# every account (Provisioned), with its folder and AppxManifest.xml under
# $GARTEMEX_HOST/Program Files/WindowsApps. The seed holds the apps of the bundled debloat package
# (stubs/Win11Debloat/Config/Apps.json) and of its Xbox and Edge actions, plus Calculator.
Import-Module (Join-Path $PSScriptRoot '../HostState/HostState.psm1')

function Read-Packages {
    Read-HostState 'AppxPackages.json' {
        foreach ($p in 'Microsoft.BingNews|4.55.62231.0', 'Microsoft.BingWeather|4.53.52331.0', 'Microsoft.GetHelp|10.2409.22951.0', 'Clipchamp.Clipchamp|3.1.13190.0', 'Microsoft.Windows.DevHome|0.1901.687.0',
            'Microsoft.Copilot|1.25023.125.0', 'Microsoft.GamingApp|2502.1001.6.0', 'Microsoft.XboxGamingOverlay|7.325.2141.0', 'Microsoft.MicrosoftEdge.Stable|134.0.3124.68', 'Microsoft.WindowsCalculator|11.2502.2.0') {
            $name, $version = $p -split '\|'
            $full = "${name}_${version}_x64__8wekyb3d8bbwe"
            $folder = [IO.Directory]::CreateDirectory((Get-HostStatePath "Program Files/WindowsApps/$full")).FullName
            Set-Content -LiteralPath (Join-Path $folder 'AppxManifest.xml') -Value "<Package><Identity Name=`"$name`" Version=`"$version`" /></Package>"
            [pscustomobject]@{ Name = $name; Version = $version; PackageFullName = $full; InstallLocation = $folder; Installed = $true; Provisioned = $true }
        }
    }
}

function Get-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name = '*', [switch]$AllUsers)
    Read-Packages | Where-Object { $_.Name -like $Name -and ($_.Installed -or ($AllUsers -and $_.Provisioned)) } | Select-Object Name, Version, PackageFullName, InstallLocation
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('PackageFullName')][string]$Package, [switch]$AllUsers)
    process {
        $all = Read-Packages; $p = $all | Where-Object { $_.PackageFullName -eq $Package -and ($_.Installed -or ($AllUsers -and $_.Provisioned)) }
        if (-not $p) { Write-Error "Removal failed: package $Package was not found."; return }
        $p.Installed = $false; Save-HostState 'AppxPackages.json' $all
    }
}

function Add-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path, [switch]$Register, [switch]$DisableDevelopmentMode)
    $all = Read-Packages; $folder = Split-Path -Parent $Path
    $p = $all | Where-Object { $_.InstallLocation -eq $folder -and (Test-Path -LiteralPath $Path) }
    if (-not $Register -or -not $p) { Write-Error "Deployment failed: $Path could not be registered."; return }
    $p.Installed = $true; Save-HostState 'AppxPackages.json' $all
}

function Get-AppxProvisionedPackage {
    [CmdletBinding()]
    param([switch]$Online)
    Read-Packages | Where-Object Provisioned | ForEach-Object { [pscustomobject]@{ DisplayName = $_.Name; Version = $_.Version; PackageName = $_.PackageFullName } }
}

function Remove-AppxProvisionedPackage {
    [CmdletBinding()]
    param([switch]$Online, [Parameter(ValueFromPipelineByPropertyName)][string]$PackageName, [switch]$AllUsers)
    process {
        $all = Read-Packages; $p = $all | Where-Object { $_.PackageFullName -eq $PackageName -and $_.Provisioned }
        if (-not $p) { Write-Error "The package $PackageName is not provisioned."; return }
        $p.Provisioned = $false; Save-HostState 'AppxPackages.json' $all
        [pscustomobject]@{ Online = $true; RestartNeeded = $false }
    }
}

Export-ModuleMember -Function Get-AppxPackage, Remove-AppxPackage, Add-AppxPackage, Get-AppxProvisionedPackage, Remove-AppxProvisionedPackage
