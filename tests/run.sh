#!/usr/bin/env bash
# Builds, then runs the program as a user would on files and folders made in a scratch folder
# inside the checkout (it must hold extended attributes), reading the stored descriptor back.
cd "$(dirname "$0")/.." || exit 1
dotnet build src/PrivateAcl.csproj -nologo -v q || exit 1
exe=$PWD/bin/PrivateAcl.exe
dir=$PWD/tests/scratch
rm -rf "$dir" && mkdir "$dir" && cd "$dir" || exit 1
trap 'rm -rf "$dir"' EXIT
pass=0 fail=0

check() {
    if [ "$2" = "$3" ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL $1: got '$2', want '$3'"; fi
}
# Standard error, then the exit code.
run() { echo "$(mono "$exe" "$@" 2>&1)/$?"; }
stored() { getfattr -n user.ntsd -e hex "$1" 2>/dev/null | sed -n 's/^user.ntsd=//p'; }

# Self-relative descriptor: header with the given control, then a DACL of two FA entries with the
# given ACE flags, in the given order (user first or SYSTEM first).
h=$(printf '%08x' "$(id -u)")
user="1800ff011f00010200000000001601000000${h:6:2}${h:4:2}${h:2:2}${h:0:2}"
system="1400ff011f00010100000000000512000000"
sd() {
    local first=$user second=$system
    [ "$3" = system ] && first=$system second=$user
    echo "0x0100${1}00000000000000000000000014000000020034000200000000$2${first}00$2$second"
}
set_sd() { setfattr -n user.ntsd -v "$2" "$1"; }

touch file
check "file made private" "$(run file)" "/0"
check "file descriptor" "$(stored file)" "$(sd 0490 00)"

mkdir folder
check "folder made private" "$(run folder)" "/0"
check "folder descriptor" "$(stored folder)" "$(sd 0490 03)"

touch kept
set_sd kept "$(sd 0490 00 system)"
check "already private" "$(run kept)" "/0"
check "already private left as is" "$(stored kept)" "$(sd 0490 00 system)"
touch open
set_sd open "$(sd 0480 00)"
check "unprotected rewritten" "$(run open)" "/0"
check "unprotected rewritten protected" "$(stored open)" "$(sd 0490 00)"

touch target && ln -s target link
touch linked && ln linked linked2
check "symbolic link refused" "$(run link)" "unsafe/3"
check "link target untouched" "$(stored target)" ""
check "hard-linked file refused" "$(run linked)" "unsafe/3"
check "hard-linked file untouched" "$(stored linked)" ""

check "no argument" "$(run)" "/2"
check "two arguments" "$(run file folder)" "/2"
check "missing path" "$(run missing)" "open-2/1"
check "descriptor refused by the host" "$(run /dev/null)" "write-5/1"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
