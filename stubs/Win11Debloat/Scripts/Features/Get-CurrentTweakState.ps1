# Stand-in for Win11Debloat's tweak-state check, written by the project. Test-FeatureApplied is true
# when every operation of Regfiles/<RegistryKey> of $script:Features[FeatureId] is in effect.
function Test-FeatureApplied([string]$FeatureId) {
    $feature = $script:Features[$FeatureId]
    if (-not $feature -or -not $feature.RegistryKey) { throw "No registry file is listed for $FeatureId." }
    foreach ($op in Get-RegFileOperations (Get-RegfilePath $feature.RegistryKey)) {
        if ($op.Kind -eq 'DeleteKey') { if (Test-RegistryKey $op.Key) { return $false } }
        elseif ((Get-RegistryValueText $op.Key $op.Name) -ne $op.Data) { return $false }
    }
    $true
}
