# Stand-in for Win11Debloat's .reg reader, written by the project: lists the operations of a .reg
# file as {Key, Name, Kind = Set|Delete|DeleteKey, Data}, Data as reg.exe query shows the value.
function Get-RegFileOperations([string]$Path) {
    $key = $null
    foreach ($line in Get-Content -LiteralPath $Path) {
        $line = $line.Trim()
        if ($line -match '^\[(-?)(.+)\]$') {
            $key = $matches[2]
            if ($matches[1]) { [pscustomobject]@{ Key = $key; Name = $null; Kind = 'DeleteKey'; Data = $null }; $key = $null }
        }
        elseif ($key -and $line -match '^(@|"((?:[^"\\]|\\.)*)")=(.*)$') {
            $name = if ($matches[1] -eq '@') { '' } else { $matches[2] -replace '\\(.)', '$1' }
            $data = $matches[3]
            if ($data -eq '-') { [pscustomobject]@{ Key = $key; Name = $name; Kind = 'Delete'; Data = $null } }
            elseif ($data -match '^dword:([0-9a-fA-F]{1,8})$') { [pscustomobject]@{ Key = $key; Name = $name; Kind = 'Set'; Data = '0x' + [Convert]::ToUInt32($matches[1], 16).ToString('x') } }
            elseif ($data -match '^"(.*)"$') { [pscustomobject]@{ Key = $key; Name = $name; Kind = 'Set'; Data = $matches[1] -replace '\\(.)', '$1' } }
            else { throw "Unsupported value in ${Path}: $line" }
        }
    }
}
