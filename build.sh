#!/usr/bin/env bash
# Builds both editions and the module stand-in, then runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test 001_MbgwConfigurator/tests
