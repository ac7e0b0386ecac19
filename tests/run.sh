#!/usr/bin/env bash
# Builds AutonomoSetup and runs the built exe under Mono as a user would: one case a job,
# then the rules and error paths those jobs rest on. Each run has its own temp folder and registry.
set -u
cd "$(dirname "$0")/.."
dotnet build src/AutonomoSetup -nologo -v q || exit 1
root=$(mktemp -d)
source stubs/start.sh
release_up || exit 1
# GUI runs get a screen of their own
Xvfb -displayfd 3 3>"$root/display" 2>/dev/null &
xvfb=$!
trap 'release_down; kill $xvfb; rm -rf "$root"' EXIT
until [ -s "$root/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$root/display")
manifest=$release/latest/manifest.json
cp "$manifest" "$root/manifest.json"
sed "s/\"sha256\": \"[0-9a-f]*\"/\"sha256\": \"$(printf '0%.0s' {1..64})\"/" "$manifest" > "$root/outdated.json"
passed=0 failed=0

# setup ARG...: runs the exe; sets $code, $out, $err, and $log (the default log's text).
# The installer stand-in writes its arguments to $TMPDIR/installer-args. $registry, when set, is the registry to use.
setup() {
  export TMPDIR=$(mktemp -d -p "$root") && export MONO_REGISTRY_PATH=${registry:-$TMPDIR/registry}
  export INSTALLER_ARGS_FILE=$TMPDIR/installer-args
  out=$(LD_PRELOAD=$kernel32 timeout 120 mono "$exe" "$@" 2>"$TMPDIR/stderr"); code=$?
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

# jobs 1 and 9: both runtimes installed, the installer run with setup's arguments, then deleted
setup --install "USERNAME=John Smith" CATEGORY=Retail
expected=$'--install\nUSERNAME=John Smith\nCATEGORY=Retail'
check "install runs the installer with the arguments" '[[ $code == 0 && $(cat $TMPDIR/installer-args) == "$expected" && ! -e $TMPDIR/AutonomoInstaller.exe
  && $log == *".NET 8 Desktop Runtime installed successfully."* && $log == *".NET 10 Desktop Runtime installed successfully."* ]]'
registry=$MONO_REGISTRY_PATH INSTALLER_EXIT_CODE=3 setup --uninstall
check "uninstall returns the installer's failure code" '[[ $code == 3 && $(head -1 $TMPDIR/installer-args) == --uninstall
  && $log == *".NET 8 Desktop Runtime: installed"* && $log == *".NET 10 Desktop Runtime: installed"* ]]'

# job 6: self-update check
cp "$root/outdated.json" "$manifest"
setup --install
check "manifest hash differs exits 31" '[[ $code == 31 && $err == *"$url/AutonomoSetup.exe"* ]]'
rm "$manifest"
setup --install
check "no manifest exits 30" '[[ $code == 30 && $err == *"Cannot reach releases.talvidex.com."* ]]'
setup --install SKIPSETUPUPDATECHECK=1 INSTALLERURL="$url/AutonomoInstaller.exe"
check "SKIPSETUPUPDATECHECK and INSTALLERURL run without a manifest" '[[ $code == 0 && -s $TMPDIR/installer-args ]]'

# job 8: a manifest with no hash goes on, but with no installer.url there is nothing to download
echo "{ \"setup\": { \"url\": \"$url/AutonomoSetup.exe\" } }" > "$manifest"
setup --install
check "no installer.url exits 50" '[[ $code == 50 && $log == *"No setup hash published"* && $err == *"does not contain installer.url"* ]]'
cp "$root/manifest.json" "$manifest"
setup --install INSTALLERURL="$url/latest/manifest.json"
check "installer under 1 MiB exits 50" '[[ $code == 50 && $err == *"Downloaded file is too small"* && ! -e $TMPDIR/AutonomoInstaller.exe ]]'

# job 7: a runtime that cannot be downloaded
mv "$release/dotnet/8.0" "$root/dotnet8"
setup --install
check "missing .NET 8 runtime download exits 40" '[[ $code == 40 && $err == *".NET 8 Desktop Runtime installation failed."* ]]'
mv "$root/dotnet8" "$release/dotnet/8.0"

# gui ARG...: setup in GUI mode; with press=1, Return is pressed in its windows until it ends
gui() {
  [ -z "${press:-}" ] || { while sleep 0.5; do xdotool search --name "Talvidex Autonomo Setup" windowfocus key Return 2>/dev/null; done & }
  setup "$@"
  [ -z "${press:-}" ] || kill $!
}

# job 2: the window closes by itself when the installer succeeds
gui CATEGORY=Retail LOGFILE="$root/gui/x.log"
log=$(cat "$root/gui/AutonomoSetup.log")
check "GUI run ends with the installer" '[[ $code == 0 && -e $TMPDIR/installer-args && $log == *"starting (GUI)"* && $log == *"GUI mode ignoring CLI-only options: CATEGORY"* ]]'
INSTALLER_EXIT_CODE=3 gui
check "GUI run returns the installer's failure code" '[[ $code == 3 && $log == *"Setup exiting with code 3" ]]'

# job 3: an error is shown until OK, then setup ends with the step's code
cp "$root/outdated.json" "$manifest"
press=1 gui
check "GUI error exits with the step's code after OK" '[[ $code == 31 && $log == *"Setup exiting with code 31" ]]'
cp "$root/manifest.json" "$manifest"

# job 4 in GUI mode: a message box, then 10
press=1 gui stray
check "GUI stray word exits 10 after the message" '[[ $code == 10 && $log == *"Unknown argument: stray"* ]]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
