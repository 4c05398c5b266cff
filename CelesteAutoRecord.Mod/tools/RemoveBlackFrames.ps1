# Removes black frames from the finished video of one processing job, writing a copy beside it.
param([Parameter(Mandatory = $true)][string]$JobPath)
$ErrorActionPreference = 'Stop'
$status = Get-Content -Raw (Join-Path (Split-Path $JobPath) 'status.json') | ConvertFrom-Json
if (-not $status.FinalPath) { throw 'The job has no finished video yet.' }
$output = [IO.Path]::ChangeExtension($status.FinalPath, $null).TrimEnd('.') + '_no-black.mkv'
& (Join-Path $PSScriptRoot 'runtime/dotnet.exe') (Join-Path $PSScriptRoot 'worker/CelesteAutoRecord.Cli.dll') remove-black $status.FinalPath $output
exit $LASTEXITCODE
