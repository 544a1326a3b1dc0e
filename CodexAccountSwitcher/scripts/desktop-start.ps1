# Started by "DesktopRuntimeHost.exe --launch <launch.json>", which waits for this script: it starts
# the host executable named in the launch specification with "--inside-package <launch.json>"
# inside the installed Codex package that the specification names, so the host runs with that
# package's identity. Exit code 0 means Windows accepted the start; a missing package or any error
# ends the script with a non-zero exit code.
param([Parameter(Mandatory = $true)][string]$Specification)

$ErrorActionPreference = 'Stop'
$specificationData = Get-Content -LiteralPath $Specification -Raw -Encoding UTF8 | ConvertFrom-Json
$installedPackage = Get-AppxPackage | Where-Object { $_.PackageFullName -eq $specificationData.PackageFullName }
if ($null -eq $installedPackage -or $installedPackage.PackageFamilyName -ne $specificationData.PackageFamilyName) { exit 1 }
Invoke-CommandInDesktopPackage -PackageFamilyName $installedPackage.PackageFamilyName -AppId $specificationData.AppId `
    -Command $specificationData.HostExecutable -Args ('--inside-package "' + $Specification + '"')
exit 0
