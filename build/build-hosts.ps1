# Builds the Aux scanner host into artifacts/hosts/x86 and artifacts/hosts/x64 (the host project's
# build builds it once for x86 and once for x64, each into its folder).
param([string]$Configuration = "Debug")
$ErrorActionPreference = "Stop"
dotnet build (Join-Path $PSScriptRoot "../Velvavel.Twain.Aux/host/Velvavel.Twain.Aux.Host.csproj") -c $Configuration
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
