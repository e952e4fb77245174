#!/usr/bin/env bash
# Compila el programa y corre las pruebas.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/VpnClient.csproj
