#!/usr/bin/env bash
# Runs the client's start (examples/ClientStart) with the stand-in servers it needs: builds once,
# starts stubs/ContentServer (port 8080) and stubs/LobbyServer (port 4000, with the game server
# stand-in on udp 5055) in the background, runs the client with the remaining arguments (see
# examples/ClientStart/Program.cs), then stops them.
#
#   examples/start.sh [--state DIR] [--content-delay SECONDS] [--content-root DIR]
#                     [--match-seconds N] [--score-to-win N] [--afk-seconds N]
#                     [--second "CLIENT OPTIONS"] [--again "CLIENT OPTIONS"] [--pause-lobby SECONDS@AT]
#                     [--restart-lobby SECONDS@AT] [client options]
#
# --state DIR holds the lobby's accounts (DIR/lobby) and the client's saved data (DIR/client);
# default <temp>/client-start. --content-delay starts the content server that many seconds late;
# --content-root serves another folder instead of stubs/ContentServer/www. --match-seconds makes
# the game server's matches that long instead of the maps' own length; --score-to-win ends them at
# that team score, --afk-seconds kicks a client after that long without input. --second runs a
# second client beside the first, with its saved data in DIR/client2 and the options given (one
# shell word, split as the shell splits it), its lines prefixed [second]. --again runs the first
# client once more when it has ended, with the same saved data and the options given, while the
# servers keep running (a restart: the lobby still holds what the first run left, such as a running
# match), its lines prefixed [again]. --pause-lobby stops the lobby's process (and with it the game
# server stand-in) with SIGSTOP AT seconds after the first client started, and continues it SECONDS
# later (SIGCONT), saying so in lines prefixed [start].
# --restart-lobby SECONDS@AT stops the lobby AT seconds after the first client started and starts it
# again SECONDS later, with the same options and --state (its lines still prefixed [lobby]).
set -u
state=${TMPDIR:-/tmp}/client-start delay=0 root= match= second= again= pause=
args=() lobbyargs=()
restart=
while [ $# -gt 0 ]; do
	case "$1" in
		--restart-lobby) restart=$2; shift 2 ;;
		--state) state=$(realpath -m "$2"); shift 2 ;;
		--content-delay) delay=$2; shift 2 ;;
		--content-root) root=$(realpath -m "$2"); shift 2 ;;
		--match-seconds) match=$2; shift 2 ;;
		--score-to-win|--afk-seconds) lobbyargs+=("$1" "$2"); shift 2 ;;
		--second) second=$2; shift 2 ;;
		--again) again=$2; shift 2 ;;
		--pause-lobby) pause=$2; shift 2 ;;
		*) args+=("$1"); shift ;;
	esac
done
cd "$(dirname "$0")/.."

for project in examples/ClientStart stubs/ContentServer stubs/LobbyServer; do
	out=$(dotnet build "$project" -nologo -v q 2>&1) || { echo "$out"; exit 1; }
done
bin=bin/Debug/net10.0

(sleep "$delay"; exec dotnet stubs/ContentServer/$bin/ContentServer.dll --no-stdin ${root:+--root "$root"}) \
	> >(sed -u 's/^/[content] /') 2>&1 &
content=$!
lobbycmd=(dotnet stubs/LobbyServer/$bin/LobbyServer.dll --no-stdin --state "$state/lobby" ${match:+--match-seconds "$match"} ${lobbyargs[@]+"${lobbyargs[@]}"})
"${lobbycmd[@]}" > >(sed -u 's/^/[lobby] /') 2>&1 &
lobby=$!
trap 'kill $content $lobby 2>/dev/null' EXIT

# Wait until the servers listen (the content server only when it is not meant to start late).
ports="4000"; [ "$delay" = 0 ] && ports="8080 4000"
for port in $ports; do
	for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done

others=()
if [ -n "$second" ]; then
	eval "options=($second)"
	dotnet examples/ClientStart/$bin/ClientStart.dll --data "$state/client2" "${options[@]}" < /dev/null > >(sed -u 's/^/[second] /') 2>&1 &
	others=($!)
fi
if [ -n "$pause" ]; then
	(sleep "${pause#*@}"; kill -STOP $lobby && echo "[start] lobby stopped at ${pause#*@} s for ${pause%@*} s"
		sleep "${pause%@*}"; kill -CONT $lobby && echo "[start] lobby continued") &
fi
if [ -n "$restart" ]; then
	# the lobby started again takes this subshell's pid, which the kills below then reach
	(sleep "${restart#*@}"; kill $lobby; sleep "${restart%@*}"; exec "${lobbycmd[@]}") > >(sed -u 's/^/[lobby] /') 2>&1 &
	lobby="$lobby $!"
fi
dotnet examples/ClientStart/$bin/ClientStart.dll --data "$state/client" "${args[@]}"
code=$?
if [ -n "$again" ]; then
	eval "options=($again)"
	dotnet examples/ClientStart/$bin/ClientStart.dll --data "$state/client" "${options[@]}" > >(sed -u 's/^/[again] /') 2>&1
	code=$?
fi
[ ${#others[@]} -gt 0 ] && wait "${others[@]}"
kill $content $lobby 2>/dev/null
wait $content $lobby 2>/dev/null
exit $code
