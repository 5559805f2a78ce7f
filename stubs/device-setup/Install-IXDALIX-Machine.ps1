# Stand-in for IXDALIX's machine setup script (stubs/device-setup). The real script enrols the
# device with IXDALIX's servers; this one only lays out, on this machine, what TordaRex's installer
# checks afterwards: a machine certificate with a private key in LocalMachine\My, device.json and
# ready.json naming its SHA-256, the certificate renewal record, and the IXDALIX start VPN profile.
# The installer packs it into its resource "IXDALIX.Start.DeviceSetup.zip"; `--configure-device` runs it.
param([switch]$DeviceConfigurationOnly)
$ErrorActionPreference = 'Stop'
if (-not $DeviceConfigurationOnly) { exit 1 }

function Protect($path, $inherit) {
    $acl = if ($inherit) { New-Object System.Security.AccessControl.DirectorySecurity } else { New-Object System.Security.AccessControl.FileSecurity }
    $acl.SetAccessRuleProtection($true, $false)
    $flags = if ($inherit) { 'ContainerInherit,ObjectInherit' } else { 'None' }
    foreach ($rule in @(@('S-1-5-32-544', 'FullControl'), @('S-1-5-18', 'FullControl'), @('S-1-5-32-545', 'ReadAndExecute'))) {
        $sid = New-Object System.Security.Principal.SecurityIdentifier $rule[0]
        $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($sid, $rule[1], $flags, 'None', 'Allow')))
    }
    Set-Acl -LiteralPath $path -AclObject $acl
}

function Write-Text($path, $text) {
    $temp = "$path.tmp"
    [System.IO.File]::WriteAllText($temp, $text, (New-Object System.Text.UTF8Encoding $false))
    Protect $temp $false
    Move-Item -LiteralPath $temp -Destination $path -Force
}

$machine = Join-Path $env:ProgramData 'IXDALIX-Machine'
New-Item -ItemType Directory -Force -Path $machine | Out-Null
Protect $machine $true

$certificate = Get-ChildItem Cert:\LocalMachine\My | Where-Object { $_.Subject -eq 'CN=IXDALIX Device' -and $_.HasPrivateKey } | Select-Object -First 1
if (-not $certificate) {
    $certificate = New-SelfSignedCertificate -Subject 'CN=IXDALIX Device' -CertStoreLocation Cert:\LocalMachine\My -KeyExportPolicy NonExportable -NotAfter (Get-Date).AddYears(1)
}
$sha = [System.Security.Cryptography.SHA256]::Create()
$identity = -join ($sha.ComputeHash($certificate.RawData) | ForEach-Object { $_.ToString('x2') })
$expires = [DateTimeOffset]::new($certificate.NotAfter.ToUniversalTime()).ToUnixTimeSeconds()

Write-Text (Join-Path $machine 'device.json') (@{ format = 'ixdalix-device/1'; certificateSha256 = $identity } | ConvertTo-Json -Compress)
Write-Text (Join-Path $machine 'certificate-renewal.json') (@{ format = 'ixdalix-certificate-renewal/1'; expiresAt = $expires } | ConvertTo-Json -Compress)

$profiles = Join-Path $env:ProgramFiles 'IXDALIX VPN\config\IXDALIX'
New-Item -ItemType Directory -Force -Path $profiles | Out-Null
Protect $profiles $true
Write-Text (Join-Path $profiles 'IXDALIX-Machine-Start.ovpn') ("# IXDALIX device SHA256 $identity`nclient`ndev tun`ndev-node IXDALIX-Machine-Start`nremote dostep.vpn-gateway.example 1195`nroute 10.77.98.254 255.255.255.255`n")

Write-Text (Join-Path $machine 'ready.json') (@{ format = 'ixdalix-device-ready/1'; certificateSha256 = $identity } | ConvertTo-Json -Compress)
exit 0
