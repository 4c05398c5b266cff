/*
 * Runs the PowerShell configuration script in a hidden window and reports failures as error
 * notices. CreateStartInfo checks that both scripts exist and builds the argument list. OpenAsync
 * starts the process, drains both output streams while waiting for exit, and on a nonzero exit
 * code sends the redacted, trimmed error text cut to 800 characters. Any exception also becomes an
 * error notice rather than propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Mod {
    internal static class ConfigurationLauncher {
        internal static ProcessStartInfo CreateStartInfo(string tools,string config) {
            // Setup.ps1 is only checked for, not passed. A missing file throws before any process
            // starts.
            foreach(var name in new[]{"Configure.ps1","Setup.ps1"}) {
                if(!File.Exists(Path.Combine(tools,name))) throw new FileNotFoundException("Configuration tool is missing. Reinstall the AutoRecord package.",name);
            }
            var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardError=true, RedirectStandardOutput=true, WorkingDirectory=Path.GetFullPath(tools) };
            foreach(var argument in new[] { "-NoProfile", "-STA", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(tools, "Configure.ps1"), "-ConfigPath", config, "-MediaDirectory", tools }) start.ArgumentList.Add(argument);
            return start;
        }

        internal static async Task OpenAsync(string tools,string config,Action<Notice> notify) {
            try {
                using var process=Process.Start(CreateStartInfo(tools,config)) ?? throw new IOException("Unable to open the configuration window.");
                // Both streams are read before waiting, so a full pipe cannot stall the child's
                // exit.
                var error=process.StandardError.ReadToEndAsync();
                var output=process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                await output;
                var message=await error;
                if(process.ExitCode!=0) {
                    var clean=Redact(message,config).Trim(); if(clean.Length>800) clean=clean[..800];
                    notify(new Notice("error",0,$"Configuration window failed ({process.ExitCode}): {clean}",true));
                }
            } catch(Exception ex) {
                notify(new Notice("error",0,ex.Message,true));
            }
        }

        private static string Redact(string message,string config) {
            try {
                // Replaces the configured password wherever it appears verbatim. If loading fails,
                // only the pattern replacement below applies.
                var loaded=RecorderConfig.Load(config,null).ObsPassword;
                if(loaded.Length>0) message=message.Replace(loaded,"[hidden]",StringComparison.Ordinal);
            } catch {}
            // Masks the value after an ObsPassword or server_password key, quoted or not. For
            // example, "server_password": "x" becomes "server_password": [hidden].
            return Regex.Replace(message,@"(?i)(""?(?:ObsPassword|server_password)""?\s*:\s*)(""[^""]*""|[^\r\n,}]+)","$1[hidden]");
        }
    }
}
