#!/bin/sh
# Stands in for a host with one USB sound card: runs a command (as root) where the kernel's card list shows the
# card, its PCM and mixer answer through asound-stub.conf, and the mixer's pulseaudio daemon runs.
# In a private mount namespace /proc is a tmpfs whose entries link to the real /proc (mounted at /proc/.kernel),
# plus asound/cards and asound/<card>/usbid in the kernel's format for one card.
# Use: stubs/alsa/with-card.sh command [args...]   (card ALSA_STUB_CARD, default X; USB id ALSA_STUB_USBID, default 0d8c:0014)
set -e
card=${ALSA_STUB_CARD:-X}
if [ "$1" != --inside ]; then
	pulseaudio --check 2>/dev/null || pulseaudio -n --daemonize=yes --exit-idle-time=-1 -L module-null-sink -L module-native-protocol-unix 2>/dev/null
	exec unshare -m --propagation private "$0" --inside "$@"
fi
shift
mount -t tmpfs ccvoice-proc /proc
mkdir /proc/.kernel
mount -t proc proc /proc/.kernel
for entry in /proc/.kernel/*; do ln -s "$entry" /proc/; done
mkdir -p "/proc/asound/$card"
printf ' 0 [%-15s]: USB-Audio - USB Audio Device\n                      C-Media Electronics Inc. USB Audio Device at usb-0000:00:14.0-1, full speed\n' "$card" > /proc/asound/cards
echo "${ALSA_STUB_USBID:-0d8c:0014}" > "/proc/asound/$card/usbid"
export ALSA_CONFIG_PATH="${ALSA_CONFIG_PATH:-/usr/share/alsa/alsa.conf:$(cd "$(dirname "$0")" && pwd)/asound-stub.conf}"
exec "$@"
