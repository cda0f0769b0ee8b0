# Sostituto del modulo NetSecurity di Windows (Windows Firewall): i cmdlet, i parametri e i membri che usa
# Sicurezza.cs. Profili e regole stanno in firewall.json nella cartella di STUB_DATI (altrimenti stubs/dati).

$script:File = Join-Path ($env:STUB_DATI ? $env:STUB_DATI : (Join-Path $PSScriptRoot '../../dati')) 'firewall.json'
$script:Profili = 'Domain', 'Private', 'Public'

function Leggi {
    if (Test-Path $script:File) { return Get-Content -Raw $script:File | ConvertFrom-Json -AsHashtable }
    @{ Profili = @{ Domain = $true; Private = $true; Public = $true }; Regole = @() }
}

function Scrivi($s) {
    New-Item -ItemType Directory -Force (Split-Path $script:File) | Out-Null
    $s | ConvertTo-Json -Depth 5 | Set-Content $script:File
}

# Come i cmdlet di Windows: un valore che non trova regole è un errore (ObjectNotFound).
function Trova($regole, $proprieta, $valori) {
    foreach ($v in $valori) {
        $t = @($regole | Where-Object { $_ -and $_[$proprieta] -like $v })
        if ($t.Count -eq 0) { Write-Error -Category ObjectNotFound -Message "No MSFT_NetFirewallRule objects found with property '$proprieta' equal to '$v'.  Verify the value of the property and retry." }
        $t
    }
}

function Get-NetFirewallProfile {
    [CmdletBinding()] param()
    $p = (Leggi).Profili
    foreach ($n in $script:Profili) { [pscustomobject]@{ Name = $n; Enabled = [bool]$p[$n] } }
}

function Set-NetFirewallProfile {
    [CmdletBinding()]
    param(
        [Alias('Profile')][ValidateSet('Domain', 'Private', 'Public', 'Any')][string[]]$Name = 'Any',
        [ValidateSet('True', 'False', 'NotConfigured')][string]$Enabled
    )
    $s = Leggi
    if ($PSBoundParameters.ContainsKey('Enabled')) {
        foreach ($n in ($Name -contains 'Any' ? $script:Profili : $Name)) { $s.Profili[$n] = $Enabled -ne 'False' }
    }
    Scrivi $s
}

function Get-NetFirewallRule {
    [CmdletBinding()] param([string[]]$DisplayName, [string[]]$Group)
    $r = (Leggi).Regole
    $r = $PSBoundParameters.ContainsKey('Group') ? (Trova $r Group $Group) : $PSBoundParameters.ContainsKey('DisplayName') ? (Trova $r DisplayName $DisplayName) : ($r | Where-Object { $_ })
    $r | ForEach-Object { [pscustomobject]$_ }
}

function New-NetFirewallRule {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$DisplayName, [string]$Group, [string]$Description, [string]$Program = 'Any',
        [ValidateSet('Inbound', 'Outbound')][string]$Direction = 'Inbound', [ValidateSet('Allow', 'Block')][string]$Action = 'Allow'
    )
    $s = Leggi
    $r = [ordered]@{ Name = '{' + [guid]::NewGuid() + '}'; DisplayName = $DisplayName; Group = $Group; Description = $Description
        Program = $Program; Direction = $Direction; Action = $Action; Enabled = 'True' }
    $s.Regole = @(@($s.Regole | Where-Object { $_ }) + $r)
    Scrivi $s
    [pscustomobject]$r
}

function Remove-NetFirewallRule {
    [CmdletBinding()] param([Parameter(Mandatory)][string[]]$DisplayName)
    $s = Leggi
    $via = @(Trova $s.Regole DisplayName $DisplayName | ForEach-Object { $_.Name })
    $s.Regole = @($s.Regole | Where-Object { $_ -and $via -notcontains $_.Name })
    Scrivi $s
}

Export-ModuleMember -Function *-NetFirewall*
