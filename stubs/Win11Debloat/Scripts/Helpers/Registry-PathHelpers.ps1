# Stand-in for Win11Debloat's registry helpers, written by the project: registry access goes through
# reg.exe only, so the same code reads the Windows registry and the stand-in host's one.

# The path of a registry file given relative to Regfiles, such as 'Undo/Enable_Copilot.reg'.
function Get-RegfilePath([string]$RegistryKey) { Join-Path $script:RegfilesPath $RegistryKey }

# Runs reg.exe and returns its output lines; the exit code is left in $LASTEXITCODE. Errors are only
# collected, because Windows PowerShell would stop on reg.exe's error output.
function Invoke-RegExe {
    $ErrorActionPreference = 'Continue'
    & reg.exe @args 2>&1 | ForEach-Object { [string]$_ }
}

# The value as reg.exe query shows it (REG_DWORD as 0x..), or $null when the key or value is absent.
function Get-RegistryValueText([string]$Key, [string]$Name) {
    $lines = if ($Name) { Invoke-RegExe query $Key /v $Name } else { Invoke-RegExe query $Key /ve }
    if ($LASTEXITCODE -ne 0) { return $null }
    foreach ($line in $lines) { if ($line -match '^\s+.+?\s{4}REG_\w+\s{4}(.*)$') { return $matches[1] } }
    ''
}

function Test-RegistryKey([string]$Key) { Invoke-RegExe query $Key | Out-Null; $LASTEXITCODE -eq 0 }
