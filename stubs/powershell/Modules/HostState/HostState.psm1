# Stand-in support for the Windows cmdlet stand-ins (ScheduledTasks, Appx, Dism, ComputerRestore):
# each keeps its state as a JSON file in the stand-in host root $GARTEMEX_HOST, seeded on first use.
function Get-HostStatePath([string]$Name) {
    $root = if ($env:GARTEMEX_HOST) { $env:GARTEMEX_HOST } else { Join-Path $HOME '.gartemex-host' }
    Join-Path ([IO.Directory]::CreateDirectory($root).FullName) $Name
}

function Read-HostState([string]$Name, [scriptblock]$Seed) {
    $path = Get-HostStatePath $Name
    if (-not (Test-Path -LiteralPath $path)) { Save-HostState $Name @(& $Seed) }
    @(Get-Content -LiteralPath $path -Raw | ConvertFrom-Json)
}

function Save-HostState([string]$Name, $Items) { ConvertTo-Json -InputObject @($Items) -Depth 4 | Set-Content -LiteralPath (Get-HostStatePath $Name) }
