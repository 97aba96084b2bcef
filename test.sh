#!/usr/bin/env bash
# Builds the module and its host stand-in into example/, then runs the tests against served copies of it.
set -e
cd "$(dirname "$0")"
dotnet build src/LanraVexNews.Calendar.csproj -c Release
dotnet test tests/CalendarTests/CalendarTests.csproj
