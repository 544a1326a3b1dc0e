#!/usr/bin/env bash
# Builds the four executables and the test fixtures into bin/, then runs the self-tests under
# Mono with its exception trace on, which MissingFacility reads. The last line printed is
# "N passed, N failed, N skipped"; the exit code is non-zero when a test failed.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build CodexRoster.sln -nologo -v q -clp:ErrorsOnly
MONO_IOMAP=all MONO_ENV_OPTIONS="--trace=E:System.NotImplementedException,E:System.PlatformNotSupportedException" \
  mono -O=-inline bin/CodexRoster.exe --self-test bin/self-test.json
