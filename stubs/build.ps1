# Stand-in for the builder, which recompiles the game from the user's cartridge into a native
# Windows program. This one checks that the cartridge exists, prints the stages that the launcher
# shows and, unless -ValidateOnly is given, writes a small console program in place of the game
# together with the build-manifest.json that the launcher checks. Runs on Windows PowerShell 5.1.
param(
    [Parameter(Mandatory = $true)][string]$Cartridge,
    [Parameter(Mandatory = $true)][string]$OutputDirectory,
    # Accepted because the launcher passes it; the stand-in never builds a launcher.
    [switch]$SkipLauncher,
    [switch]$ValidateOnly
)
$ErrorActionPreference = 'Stop'

if (-not (Test-Path -LiteralPath $Cartridge -PathType Leaf)) {
    [Console]::Error.WriteLine("The cartridge was not found: $Cartridge")
    exit 1
}
$Cartridge = (Resolve-Path -LiteralPath $Cartridge).ProviderPath
Write-Output 'Build stage: Checking the cartridge'
$romHash = (Get-FileHash -LiteralPath $Cartridge -Algorithm SHA256).Hash.ToLowerInvariant()
Write-Output "Cartridge SHA-256: $romHash"
if ($ValidateOnly) {
    Write-Output 'Build stage: Cartridge verified'
    exit 0
}

Write-Output 'Build stage: Writing the game'
New-Item -ItemType Directory -Force -Path $OutputDirectory | Out-Null
$game = Join-Path $OutputDirectory 'YoKaiWatch2.exe'
# A rebuild replaces the previous program.
if (Test-Path -LiteralPath $game) { Remove-Item -LiteralPath $game }
# The game stand-in shows what Play handed it: the cartridge and the settings it finds.
Add-Type -OutputType ConsoleApplication -OutputAssembly $game -TypeDefinition @'
using System;
using System.IO;

public static class GameStandIn
{
    public static int Main(string[] args)
    {
        Console.WriteLine("Game stand-in started.");
        Console.WriteLine("Cartridge: " + (args.Length == 2 && args[0] == "--play" ? args[1] : "none"));
        string settings = Path.Combine(Environment.GetEnvironmentVariable("YW2_DATA_DIR") ?? "", "settings.ini");
        Console.WriteLine("Settings: " + settings);
        if (File.Exists(settings)) Console.WriteLine(File.ReadAllText(settings));
        return 0;
    }
}
'@

Write-Output 'Build stage: Writing the build manifest'
$manifest = [ordered]@{
    version         = (Get-Content -LiteralPath (Join-Path $PSScriptRoot 'VERSION') -Raw).Trim()
    title_id        = '00040000001B2900'
    # The builder takes this hash from the cartridge's code; the stand-in writes the value that
    # the launcher expects.
    code_sha256     = 'b536dfce0a7138f2d5691532604d782b1ea3e20731120cc662baee118c370547'
    cartridge       = $Cartridge
    game_exe_sha256 = (Get-FileHash -LiteralPath $game -Algorithm SHA256).Hash.ToLowerInvariant()
    rom_sha256      = $romHash
}
$manifest | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $OutputDirectory 'build-manifest.json') -Encoding UTF8
Write-Output 'Build stage: Done'
