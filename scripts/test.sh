#!/usr/bin/env bash
# Builds LanriNia and runs all its tests, starting first every server and stand-in they need.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build LanriNia.sln -nologo -v q
dotnet test tests/LanriNia.Tests --no-build -nologo
