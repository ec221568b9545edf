#!/usr/bin/env bash
# STAND-IN for an NTRIP caster: this machine reaches no caster, so this script plays one on loopback.
#
#   stubs/ntrip-caster.sh PORT MOUNTPOINT USER:PASSWORD FILE
#
# Listens on 127.0.0.1:PORT. "GET /MOUNTPOINT" with "Authorization: Basic" of USER:PASSWORD is
# answered "ICY 200 OK", then FILE's bytes are sent once a second until the client closes; wrong or
# missing credentials get "HTTP/1.1 401 Unauthorized"; another mountpoint gets a source table naming
# MOUNTPOINT. The request line and every line the client sends after its header (the $GPGGA
# sentences) are printed to standard error. Needs Debian's socat.
set -uo pipefail

if [ -n "${NTRIP_CASTER_CLIENT:-}" ]; then
    # One client connection on standard input and output.
    mountpoint="$2"; credentials="$3"; file="$4"
    IFS= read -r request || exit 0
    request="${request%$'\r'}"
    echo "$request" >&2
    authorization=""
    while IFS= read -r line; do
        line="${line%$'\r'}"
        [ -z "$line" ] && break
        case "$line" in
            [Aa]uthorization:\ Basic\ *) authorization="${line#*Basic }" ;;
        esac
    done
    path="$(echo "$request" | cut -d' ' -f2)"
    if [ "$path" != "/$mountpoint" ]; then
        printf 'SOURCETABLE 200 OK\r\nContent-Type: text/plain\r\n\r\n'
        printf 'STR;%s;%s;RTCM 3.2;;2;GPS+GLO;STANDIN;XXX;0.00;0.00;1;0;none;none;B;N;0;\r\n' "$mountpoint" "$mountpoint"
        printf 'ENDSOURCETABLE\r\n'
        exit 0
    fi
    if [ "$authorization" != "$(printf '%s' "$credentials" | base64 -w0)" ]; then
        printf 'HTTP/1.1 401 Unauthorized\r\n\r\n'
        exit 0
    fi
    printf 'ICY 200 OK\r\n\r\n'
    ( while true; do cat "$file" || exit 0; sleep 1; done ) &
    sender=$!
    while IFS= read -r line; do echo "${line%$'\r'}" >&2; done
    kill "$sender" 2>/dev/null
    exit 0
fi

if [ $# -ne 4 ]; then
    echo "usage: $0 PORT MOUNTPOINT USER:PASSWORD FILE" >&2
    exit 2
fi
exec socat "TCP-LISTEN:$1,bind=127.0.0.1,reuseaddr,fork" \
    SYSTEM:"NTRIP_CASTER_CLIENT=1 bash '$(realpath "$0")' '$1' '$2' '$3' '$(realpath "$4")'"
