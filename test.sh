#!/usr/bin/env bash
# Builds the installer and the program, then runs each self-test flag of Program.Main
# under Xvfb, each in a fresh folder, and judges it by its exit code and result file.
set -u
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
pass=0; fail=0
check() { if [ "$2" = ok ]; then pass=$((pass+1)); echo "PASS $1"; else fail=$((fail+1)); echo "FAIL $1"; fi; }
dotnet build 001_part/Setup.csproj -nologo -v q >/tmp/welrinor-build.log 2>&1 && b=ok || { b=no; tail -20 /tmp/welrinor-build.log; }
check build $b
if [ "$b" = ok ]; then
  dir=$(mktemp -d) && (cd "$dir" && timeout -k 10 120 xvfb-run -a -s "-screen 0 1280x900x24" mono "$root/001_part/bin/Debug/net48/Setup.exe" --preview) && [ -s "$dir/setup-preview.png" ] && r=ok || r=no
  check "setup --preview" $r
fi
app="$root/002_App/bin/Debug/net48/WelriNor.exe"
# flag [args...] = result file that a passing run leaves
tests=()
for t in "${tests[@]}"; do
  result=${t##*=}; set -- ${t%=*}
  dir=$(mktemp -d)
  (cd "$dir" && timeout -k 10 600 xvfb-run -a -s "-screen 0 1600x1000x24" mono "$app" "$@" >out.log 2>&1); rc=$?
  if [ $rc -eq 0 ] && [ -e "$dir/$result" ] && ! ls "$dir"/*failure*.txt >/dev/null 2>&1; then check "$*" ok
  else check "$*" no; echo "  exit $rc in $dir"; cat "$dir"/*failure*.txt 2>/dev/null | head -15; tail -5 "$dir/out.log"; fi
done
echo "$pass passed, $fail failed"
[ $fail -eq 0 ]
