# Stand-in for Windows PowerShell's Start-Process, which takes -WindowStyle where pwsh on Linux rejects it:
# stubs/bin/powershell.exe loads this file as the profile, and the style is dropped (there are no windows).
function Start-Process {
    # $args keeps the parameter names, so what is left binds as the caller wrote it.
    $rest = @(); $skip = $false
    foreach ($a in $args) { if ($skip) { $skip = $false } elseif ("$a" -eq '-WindowStyle') { $skip = $true } else { $rest += $a } }
    Microsoft.PowerShell.Management\Start-Process @rest
}
