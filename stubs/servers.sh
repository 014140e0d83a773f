#!/usr/bin/env bash
# Installs what is missing and starts the servers that the tests and the example use:
# redis-server on 127.0.0.1:6379 and the MongoDB stand-in (stubs/mongo) on 127.0.0.1:27017.
# A server that already answers is left alone. Returns once both answer.
set -e
here=$(cd "$(dirname "$0")" && pwd)

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for() {
    for _ in $(seq 1 60); do
        answers "$1" && return 0
        sleep 0.5
    done
    echo "nothing answers on 127.0.0.1:$1" >&2
    return 1
}

if ! answers 6379; then
    if ! command -v redis-server >/dev/null; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null
    fi
    redis-server --bind 127.0.0.1 --port 6379 --save '' --appendonly no --daemonize yes >/dev/null
fi

if ! answers 27017; then
    cd "$here/mongo"
    if [ ! -d node_modules/@push.rocks/smartmongo ]; then
        npm install --ignore-scripts --no-audit --no-fund --loglevel=error
        mkdir -p node_modules/@push.rocks/smartmongo
        tarball=$(npm pack @push.rocks/smartmongo@2.2.0 --silent)
        tar -xzf "$tarball" -C node_modules/@push.rocks/smartmongo --strip-components=1
        rm -f "$tarball"
    fi
    nohup node server.mjs >"$here/mongo/server.log" 2>&1 &
    cd "$here"
fi

wait_for 6379
wait_for 27017
