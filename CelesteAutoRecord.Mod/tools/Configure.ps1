# The configuration window: edits the OBS connection, output folder and timing mode in config.json.
param(
    [Parameter(Mandatory = $true)][string]$ConfigPath,
    [Parameter(Mandatory = $true)][string]$MediaDirectory
)
$ErrorActionPreference = 'Stop'
. (Join-Path $PSScriptRoot 'Setup.ps1')
Add-Type -AssemblyName System.Windows.Forms

$config = Read-AutoRecordConfig $ConfigPath
$form = New-Object Windows.Forms.Form -Property @{ Text = 'AutoRecord'; Width = 480; Height = 300; FormBorderStyle = 'FixedDialog' }
$fields = @{}
$top = 15
foreach ($row in @(
        @('ObsPort', 'OBS WebSocket port', [string]$config.ObsPort),
        @('ObsPassword', 'OBS WebSocket password', [string]$config.ObsPassword),
        @('OutputDirectory', 'Output folder', [string]$config.OutputDirectory))) {
    $form.Controls.Add((New-Object Windows.Forms.Label -Property @{ Text = $row[1]; Left = 15; Top = $top + 3; Width = 160 }))
    $box = New-Object Windows.Forms.TextBox -Property @{ Text = $row[2]; Left = 180; Top = $top; Width = 270 }
    if ($row[0] -eq 'ObsPassword') { $box.UseSystemPasswordChar = $true }
    $form.Controls.Add($box)
    $fields[$row[0]] = $box
    $top += 35
}
$form.Controls.Add((New-Object Windows.Forms.Label -Property @{ Text = 'Timing'; Left = 15; Top = $top + 3; Width = 160 }))
$timing = New-Object Windows.Forms.ComboBox -Property @{ Left = 180; Top = $top; Width = 270; DropDownStyle = 'DropDownList' }
$timing.Items.AddRange(@('Automatic', 'Manual'))
$timing.SelectedItem = [string]$config.TimingMode
if ($timing.SelectedIndex -lt 0) { $timing.SelectedIndex = 0 }
$form.Controls.Add($timing)
$top += 35
$tools = if (Test-AutoRecordMedia $MediaDirectory) { 'Video tools found.' } else { "ffmpeg.exe and ffprobe.exe are missing from $MediaDirectory." }
$form.Controls.Add((New-Object Windows.Forms.Label -Property @{ Text = $tools; Left = 15; Top = $top; Width = 440 }))
$save = New-Object Windows.Forms.Button -Property @{ Text = 'Save'; Left = 290; Top = $top + 40; DialogResult = 'OK' }
$cancel = New-Object Windows.Forms.Button -Property @{ Text = 'Cancel'; Left = 375; Top = $top + 40; DialogResult = 'Cancel' }
$form.Controls.AddRange(@($save, $cancel))
$form.AcceptButton = $save
$form.CancelButton = $cancel

if ($form.ShowDialog() -eq 'OK') {
    $port = 0
    if (-not [int]::TryParse($fields.ObsPort.Text, [ref]$port) -or $port -lt 1 -or $port -gt 65535) { throw 'Invalid OBS port.' }
    $config | Add-Member -NotePropertyName ObsPort -NotePropertyValue $port -Force
    $config | Add-Member -NotePropertyName ObsPassword -NotePropertyValue $fields.ObsPassword.Text -Force
    $config | Add-Member -NotePropertyName OutputDirectory -NotePropertyValue $fields.OutputDirectory.Text -Force
    $config | Add-Member -NotePropertyName TimingMode -NotePropertyValue ([string]$timing.SelectedItem) -Force
    Save-AutoRecordConfig $config $ConfigPath
}
