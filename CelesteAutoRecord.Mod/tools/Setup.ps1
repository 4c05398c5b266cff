# Shared by Configure.ps1: reads and writes the recorder's config.json (PascalCase keys, as the mod
# reads them) and checks the bundled video tools.
$ErrorActionPreference = 'Stop'

function Read-AutoRecordConfig([string]$Path) {
    if (Test-Path -LiteralPath $Path) { return Get-Content -Raw -LiteralPath $Path | ConvertFrom-Json }
    $videos = [Environment]::GetFolderPath('MyVideos')
    if (-not $videos) { $videos = Join-Path ([Environment]::GetFolderPath('UserProfile')) 'Videos' }
    [pscustomobject]@{
        ObsHost = '127.0.0.1'; ObsPort = 4455; ObsPassword = ''
        OutputDirectory = Join-Path $videos 'CelesteAutoRecord'
        TimingMode = 'Automatic'
    }
}

# Without TimingProfileVersion the mod treats the file as an old one and resets TimingMode to
# Automatic, so it is always written.
function Save-AutoRecordConfig($Config, [string]$Path) {
    $Config | Add-Member -NotePropertyName TimingProfileVersion -NotePropertyValue 2 -Force
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $Path) | Out-Null
    $temporary = "$Path.tmp"
    $Config | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $temporary -Encoding UTF8
    Move-Item -LiteralPath $temporary -Destination $Path -Force
}

function Test-AutoRecordMedia([string]$MediaDirectory) {
    (Test-Path -LiteralPath (Join-Path $MediaDirectory 'ffmpeg.exe')) -and (Test-Path -LiteralPath (Join-Path $MediaDirectory 'ffprobe.exe'))
}
