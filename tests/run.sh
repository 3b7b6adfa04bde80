#!/usr/bin/env bash
# Builds meltaLor.DbCheck, starts the SQL Server stand-in of stubs/ and runs the tool against it as an installer does.
cd "$(dirname "$0")/.." || exit 2
dotnet build src/RunTime/meltaLor.DbCheck || exit 2
tool=src/RunTime/meltaLor.DbCheck/bin/Debug/net10.0/meltaLor.DbCheck
password='Stand-in#1'
log=$(mktemp)
# Its own process group, so that stopping it also stops the program that dotnet run starts.
setsid dotnet run stubs/SqlServer.cs -- SQLMeltalor "$password" > "$log" 2>&1 &
stub=$!
trap 'kill -- -$stub 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 180); do grep -q listening "$log" && break; sleep 1; done
grep -q listening "$log" || { cat "$log"; echo "The stand-in did not start."; exit 2; }

passed=0 failed=0
# check NAME EXIT_CODE TEXT ARGUMENTS...: the tool's exit code, and TEXT in its output.
check()
{
    local name=$1 code=$2 text=$3
    shift 3
    output=$("$tool" "$@" 2>&1)
    rc=$?
    if [[ $rc == "$code" && $output == *"$text"* ]]
    then
        passed=$((passed + 1))
        echo "ok: $name"
    else
        failed=$((failed + 1))
        printf 'FAIL: %s: exit %s, expected %s with "%s"\n%s\n' "$name" "$rc" "$code" "$text" "$output"
    fi
}

check "installed" 1 "" --instance SQLMeltalor --sapasswd "$password"
check "wrong password" 2 "Login failed for user 'sa'." --sapasswd wrong
check "unknown instance" 2 "The server was not found" -i Other --sapasswd "$password"
check "stray argument" 1 "Could not parse stray into an argument name." --sapasswd "$password" stray
echo "$passed passed, $failed failed"
((failed == 0))
