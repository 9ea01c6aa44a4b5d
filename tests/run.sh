#!/usr/bin/env bash
# Builds everything, then runs each test in a process of its own: the plug-in's state is static
# and its Harmony patches are process-wide. Extra arguments narrow the tests (a name part).
set -uo pipefail
cd "$(dirname "$0")/.."
for p in example tests/WorldCache.Tests; do dotnet build "$p" -c Release -nologo -v q -clp:ErrorsOnly || exit 1; done
dll=tests/WorldCache.Tests/bin/Release/net10.0/WorldCache.Tests.dll
mapfile -t names < <(dotnet test "$dll" --list-tests 2>/dev/null | sed -n 's/^    \([A-Za-z_.0-9]*\).*/\1/p' | sort -u | grep -e "${1:-.}")
failed=()
for t in "${names[@]}"; do
  if dotnet test "$dll" --filter "FullyQualifiedName=$t" --logger "console;verbosity=minimal" >"/tmp/wc-test.log" 2>&1
  then echo "passed $t"
  else echo "FAILED $t"; cat /tmp/wc-test.log; failed+=("$t")
  fi
done
echo "${#names[@]} tests, ${#failed[@]} failed"
((${#failed[@]} == 0))
