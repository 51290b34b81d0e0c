#!/bin/bash
# Builds the engine, then runs one test a job on it under Xvfb with two screens.
cd "$(dirname "$0")/.." && dotnet build src -nologo -v q || exit 1
out=$PWD/src/bin/Debug/net48 display=$(mktemp) pass=0 fail=0

wait_for() { # polls a command every 0.2 s, up to $2 (or 100) times
    for i in $(seq ${2:-100}); do eval "$1" && return; sleep 0.2; done; return 1
}
start() { # a fresh portable copy, started from another folder
    dir=$(mktemp -d) log=$dir/portable-data/engine.log
    cp -r "$out"/. "$dir" && mkdir "$dir/portable-data"
    (cd / && exec mono "$dir/WallpaperCalendar.exe" "$@" > "$dir/out.txt" 2>&1) & pid=$!
}
panels() { [ "$(xdotool search --name "^file://$dir/calendar.html\$" | wc -l)" = 2 ]; }
ended() { ! kill -0 $pid 2>/dev/null; }
first_panel() { xdotool search --name '^Wallpaper Calendar$' | head -1; }
close_panel() { # as a window manager's close button does: a WM_DELETE_WINDOW client message
    python3 - "$1" <<'PY'
import ctypes as c, struct, sys
x = c.CDLL("libX11.so.6"); x.XOpenDisplay.restype = x.XInternAtom.restype = c.c_void_p
d = c.c_void_p(x.XOpenDisplay(None)); w = int(sys.argv[1]); atom = lambda name: x.XInternAtom(d, name, 0)
e = struct.pack("=i4xQi4xQQQi4x5q", 33, 0, 1, 0, w, atom(b"WM_PROTOCOLS"), 32, atom(b"WM_DELETE_WINDOW"), 0, 0, 0, 0)
x.XSendEvent(d, c.c_ulong(w), 0, 0, e.ljust(192, b"\0")); x.XFlush(d)
PY
}

test_panels_log_and_respawn() {
    start --respawn=oops
    wait_for panels && grep -q "no wallpaper layer on this desktop: " $log || return 1
    xdotool windowclose $(first_panel)
    wait_for "grep -q 'wallpaper layer died — relaunching to re-attach (respawn 1)' $log" &&
        wait_for "pgrep -f '$dir/WallpaperCalendar.exe --respawn=1$' >/dev/null" && wait_for "ended && panels"
}
test_gives_up_after_five_respawns() {
    start --respawn=5
    wait_for panels && xdotool windowclose $(first_panel) || return 1
    wait_for "grep -q 'giving up after 5 rapid respawns' $log" && wait_for ended && ! pgrep -f "$dir/"
}
test_user_close_ends_without_respawn() {
    start
    wait_for panels && close_panel $(first_panel) && wait_for ended || return 1
    ! grep -q "layer died" $log && ! pgrep -f "$dir/"
}
test_autostart_waits_for_the_desktop() {
    start --autostart
    ! wait_for panels 25 && wait_for panels
}

Xvfb -displayfd 3 +xinerama -screen 0 800x600x24 -screen 1 800x600x24 3>$display 2>/dev/null & xvfb=$!
wait_for "[ -s $display ]" && export DISPLAY=:$(cat $display)
for t in $(compgen -A function test_); do
    if $t; then pass=$((pass + 1)); echo "ok $t"; else fail=$((fail + 1)); echo "FAILED $t"; cat $dir/out.txt $log; fi
    kill $pid $(pgrep -f "$dir/") 2>/dev/null; rm -rf $dir
done
kill $xvfb; rm $display
echo "$pass passed, $fail failed"
[ $fail = 0 ]
