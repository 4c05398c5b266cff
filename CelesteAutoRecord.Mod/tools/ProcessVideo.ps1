# Runs the background worker on one processing job with the bundled .NET runtime.
param([Parameter(Mandatory = $true)][string]$JobPath)
$ErrorActionPreference = 'Stop'
$runtime = Join-Path $PSScriptRoot 'runtime/dotnet.exe'
& $runtime (Join-Path $PSScriptRoot 'worker/CelesteAutoRecord.Cli.dll') process-job $JobPath
exit $LASTEXITCODE
