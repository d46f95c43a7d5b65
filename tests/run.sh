#!/usr/bin/env bash
# Builds Reg and the sample library, then runs Reg.exe under mono as a user does, each case in a fresh temp folder.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q >/dev/null && dotnet build tests/Sample -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
reg=$PWD/src/bin/Debug/net48/Reg.exe
dll=$PWD/tests/Sample/bin/Debug/net48/Sample.dll
usage="Reg.exe <R|U> <PathToDLL>"
clsid="ClassesRoot/clsid/{6d1c5f3a-2b7e-4c11-9a40-5e0f3b2d8c71}"
base=$(mktemp -d)
trap 'rm -rf "$base"' EXIT

# Runs Reg.exe in the case's working folder: out holds what it printed, rc its exit code.
run()
{
    out=$(cd "$dir/wd" && mono "$reg" "$@" </dev/null 2>&1)
    rc=$?
}

test_usage()
{
    run && [ $rc = 0 ] && grep -qF "$usage" <<<"$out" && grep -qF "Drücken Sie eine beliebige Taste zum beenden." <<<"$out"
}

test_arguments()
{
    run R notes.txt && grep -qF "Fehlerhafte Parameter" <<<"$out" && grep -qF "$usage" <<<"$out" &&
    run "?" && grep -qF "$usage" <<<"$out" && ! grep -qF "Fehlerhafte" <<<"$out"
}

test_register()
{
    run R "$dll" && [ $rc = 0 ] && run R "$dll" && [ $rc = 0 ] && [ -f "$dir/root/SysWOW64/Sample.dll" ] &&
    grep -qF "file://$dir/root/SysWOW64/Sample.dll" "$dir/reg/$clsid/inprocserver32/values.xml" && [ -d "$dir/reg/ClassesRoot/.sample" ]
}

test_failure()
{
    run R "$dir/missing.dll" && [ $rc != 0 ] && grep -q "^Fehler:" "$dir/wd/log.txt"
}

test_unregister()
{
    # A stale file of the same name in the temp folder, left by an earlier run, must not be unregistered instead.
    run R "$dll" && [ $rc = 0 ] && cp /bin/sleep "$dir/prevhost" && cp "$reg" "$dir/tmp/Sample.dll" || return 1
    "$dir/prevhost" 60 &
    local pid=$!
    run U "$dll" && [ $rc = 0 ] && [ ! -e "$dir/root/SysWOW64/Sample.dll" ] && [ ! -e "$dir/tmp/Sample.dll" ] &&
    [ ! -e "$dir/reg/$clsid" ] && [ ! -e "$dir/reg/ClassesRoot/.sample" ]
    local ok=$?
    # Reg.exe's Process.Kill ends prevhost with SIGKILL (137); one still running gets the test's SIGTERM (143) and fails.
    kill -TERM $pid 2>/dev/null
    wait $pid 2>/dev/null
    [ $? = 137 ] && return $ok
}

passed=0 failed=0
for name in usage arguments register failure unregister
do
    dir=$base/$name
    mkdir -p "$dir/root/SysWOW64" "$dir/reg" "$dir/tmp" "$dir/wd"
    export SystemRoot=$dir/root MONO_REGISTRY_PATH=$dir/reg TMPDIR=$dir/tmp
    if test_$name
    then
        echo "ok   $name"; passed=$((passed + 1))
    else
        echo "FAIL $name"; echo "$out"; failed=$((failed + 1))
    fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
