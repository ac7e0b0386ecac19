#!/usr/bin/env bash
# Builds AutonomoSetup and runs the built exe under Mono as a user would: one case a job,
# then the rules and error paths those jobs rest on. Each run has its own temp folder and registry.
set -u
cd "$(dirname "$0")/.."
dotnet build src/source/Autonomo.Setup -nologo -v q || exit 1
exe=$PWD/src/source/Autonomo.Setup/bin/Debug/net48/AutonomoSetup.exe
root=$(mktemp -d)
passed=0 failed=0

# setup ARG...: runs the exe; sets $code, $out, $err, and $log (the default log's text)
setup() {
  export TMPDIR=$(mktemp -d -p "$root") && export MONO_REGISTRY_PATH=$TMPDIR/registry
  out=$(mono "$exe" "$@" 2>"$TMPDIR/stderr"); code=$?
  err=$(cat "$TMPDIR/stderr")
  log=$(cat "$TMPDIR/AutonomoSetup.log" 2>/dev/null)
}

# check NAME CONDITION: CONDITION is evaluated after the case's run
check() {
  if eval "$2"; then
    echo "PASS $1"; passed=$((passed + 1))
  else
    echo "FAIL $1: $2 (exit $code)"; printf '%s\n' "$out" "$err" "$log" | sed 's/^/    /'; failed=$((failed + 1))
  fi
}

# job 4: command-line checks
setup --install FOO=1
check "unknown option exits 10" '[[ $code == 10 && $err == "Unknown option: FOO" && $log == *"Unknown option: FOO"* ]]'
setup --bogus
check "unknown command exits 10" '[[ $code == 10 && $err == "Unknown command: --bogus" && $log == *"Unknown command: --bogus"* ]]'
setup --install --uninstall
check "two commands exit 10" '[[ $code == 10 && $err == "Only one command can be specified" && $log == *"Only one command can be specified"* ]]'

# job 5: the log goes to LOGFILE's folder and starts afresh each run
logdir=$(mktemp -d -p "$root")/logs
mkdir -p "$logdir" && echo "an earlier run" > "$logdir/AutonomoSetup.log"
setup --install FOO=1 LOGFILE="$logdir/x.log"
log=$(cat "$logdir/AutonomoSetup.log")
check "log file in LOGFILE's folder, fresh" '[[ ! -e $TMPDIR/AutonomoSetup.log && $log == *"starting (CLI)"* && $log == *"Setup exiting with code 10" && $log != *"an earlier run"* ]]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
