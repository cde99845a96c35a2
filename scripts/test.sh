#!/usr/bin/env bash
# Builds, starts MariaDB, runs the xunit tests under mono; ends with "N passed, N failed".
source "$(dirname "$0")/common.sh"
install_missing
build
trap stop_db EXIT
start_db
XUNIT=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
status=0
(cd "$ROOT/tests/bin" && mono "$XUNIT" PayrollServer.Tests.dll -noshadow -xml "$RUN/results.xml" "$@") || status=$?
python3 - "$RUN/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $status
