# Stand-in for Win11Debloat's telemetry task list, written by the project: the scheduled tasks that
# DisableTelemetry turns off and its reset turns back on, as {Path (task folder), Name}.
function Get-TelemetryScheduledTasks {
    $ae = '\Microsoft\Windows\Application Experience\'; $ceip = '\Microsoft\Windows\Customer Experience Improvement Program\'
    foreach ($task in @(($ae, 'Microsoft Compatibility Appraiser'), ($ae, 'ProgramDataUpdater'), ('\Microsoft\Windows\Autochk\', 'Proxy'), ($ceip, 'Consolidator'), ($ceip, 'UsbCeip'), ('\Microsoft\Windows\DiskDiagnostic\', 'Microsoft-Windows-DiskDiagnosticDataCollector'), ('\Microsoft\Windows\Feedback\Siuf\', 'DmClient'))) {
        [pscustomobject]@{ Path = $task[0]; Name = $task[1] }
    }
}
