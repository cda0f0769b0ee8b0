# Sostituto del modulo Defender di Windows (Microsoft Defender): i cmdlet e i membri che il programma usa.
# Lo stato sta in defender.json nella cartella di STUB_DATI (altrimenti stubs/dati): è lo stesso file che
# scrive il sostituto di MpCmdRun.exe (stubs/Programmi/MpCmdRun.cs) per le firme e i rilevamenti.

$script:File = Join-Path ($env:STUB_DATI ? $env:STUB_DATI : (Join-Path $PSScriptRoot '../../dati')) 'defender.json'
$script:Modi = @{ Disabled = 0; Enabled = 1; AuditMode = 2 }

function Leggi {
    $s = (Test-Path $script:File) ? (Get-Content -Raw $script:File | ConvertFrom-Json -AsHashtable -DateKind String) : @{}
    # la prima volta le firme sono di adesso
    if (-not $s.AntivirusSignatureLastUpdated) {
        $s.AntivirusSignatureVersion = '1.421.0.0'; $s.AntivirusSignatureLastUpdated = (Get-Date).ToString('s')
        Scrivi $s
    }
    $s
}

function Scrivi($s) {
    New-Item -ItemType Directory -Force (Split-Path $script:File) | Out-Null
    $s | ConvertTo-Json -Depth 6 | Set-Content $script:File
}

function Quando($v) { if ($v) { [datetime]$v } else { $null } }

function Get-MpComputerStatus {
    [CmdletBinding()] param()
    $s = Leggi
    $firme = [datetime]$s.AntivirusSignatureLastUpdated
    [pscustomobject]@{
        AMRunningMode = 'Normal'; AMEngineVersion = '1.1.24090.11'; AMProductVersion = '4.18.24090.11'
        AntivirusEnabled = $true; RealTimeProtectionEnabled = -not $s.DisableRealtimeMonitoring; IsTamperProtected = $false
        AntivirusSignatureVersion = $s.AntivirusSignatureVersion; AntivirusSignatureLastUpdated = $firme
        AntivirusSignatureAge = [int][math]::Floor(((Get-Date) - $firme).TotalDays)
        QuickScanEndTime = Quando $s.QuickScanEndTime; FullScanEndTime = Quando $s.FullScanEndTime
    }
}

function Get-MpPreference {
    [CmdletBinding()] param()
    $s = Leggi
    [pscustomobject]@{
        DisableRealtimeMonitoring = [bool]$s.DisableRealtimeMonitoring
        MAPSReporting = $s.ContainsKey('MAPSReporting') ? [int]$s.MAPSReporting : 2
        EnableNetworkProtection = [int]$s.EnableNetworkProtection; PUAProtection = [int]$s.PUAProtection
        EnableControlledFolderAccess = [int]$s.EnableControlledFolderAccess
        ControlledFolderAccessProtectedFolders = $s.ControlledFolderAccessProtectedFolders
        ControlledFolderAccessAllowedApplications = $s.ControlledFolderAccessAllowedApplications
    }
}

function Set-MpPreference {
    [CmdletBinding()]
    param(
        [bool]$DisableRealtimeMonitoring,
        [ValidateSet('Disabled', 'Enabled', 'AuditMode')][string]$EnableNetworkProtection,
        [ValidateSet('Disabled', 'Enabled', 'AuditMode')][string]$PUAProtection,
        [ValidateSet('Disabled', 'Enabled', 'AuditMode')][string]$EnableControlledFolderAccess
    )
    $s = Leggi
    foreach ($k in 'EnableNetworkProtection', 'PUAProtection', 'EnableControlledFolderAccess') {
        if ($PSBoundParameters.ContainsKey($k)) { $s[$k] = $script:Modi[$PSBoundParameters[$k]] }
    }
    if ($PSBoundParameters.ContainsKey('DisableRealtimeMonitoring')) { $s.DisableRealtimeMonitoring = $DisableRealtimeMonitoring }
    Scrivi $s
}

function Add-MpPreference {
    [CmdletBinding()]
    param([string[]]$ControlledFolderAccessProtectedFolders, [string[]]$ControlledFolderAccessAllowedApplications)
    $s = Leggi
    foreach ($k in 'ControlledFolderAccessProtectedFolders', 'ControlledFolderAccessAllowedApplications') {
        if ($PSBoundParameters.ContainsKey($k)) { $s[$k] = @(@($s[$k]) + $PSBoundParameters[$k] | Where-Object { $_ } | Select-Object -Unique) }
    }
    Scrivi $s
}

# Su Windows riavvia il PC per il controllo offline: qui resta solo la richiesta nello stato.
function Start-MpWDOScan {
    [CmdletBinding()] param()
    $s = Leggi
    $s.OfflineScan = (Get-Date).ToString('s')
    Scrivi $s
}

function Get-MpThreat {
    [CmdletBinding()] param()
    @((Leggi).Rilevamenti) | Where-Object { $_ } | Group-Object { $_.ThreatID } | ForEach-Object {
        [pscustomobject]@{ ThreatID = [long]$_.Group[0].ThreatID; ThreatName = $_.Group[0].ThreatName }
    }
}

function Get-MpThreatDetection {
    [CmdletBinding()] param()
    @((Leggi).Rilevamenti) | Where-Object { $_ } | ForEach-Object {
        [pscustomobject]@{
            ThreatID = [long]$_.ThreatID; InitialDetectionTime = [datetime]$_.InitialDetectionTime; Resources = @($_.Resources)
            CleaningActionID = [int]$_.CleaningActionID; ProcessName = $_.ProcessName
        }
    }
}

Export-ModuleMember -Function *-Mp*
