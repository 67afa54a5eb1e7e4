#!/usr/bin/env bash
# Installs what the project needs, lays out a 32-bit Mono in .mono32 (the module keeps pointers
# in 4-byte fields), puts its `mono` first on PATH and runs the given command there.
# With no command: builds and runs every test.  bash mono32.sh [command ...]
set -euo pipefail
cd "$(dirname "$0")"
top=$PWD
case "$(uname -m)" in
  aarch64|arm64) arch=armhf; triplet=arm-linux-gnueabihf ;;
  *) arch=i386; triplet=i386-linux-gnu ;;
esac
libs="libc6 zlib1g libgssapi-krb5-2 libfreeimage3 libavutil57 libcairo2 libexif12 libfontconfig1
  libgif7 libglib2.0-0 libharfbuzz0b libjpeg62-turbo libpango-1.0-0 libpangocairo-1.0-0
  libpng16-16 libtiff6 libx11-6"
if ! command -v mono >/dev/null || [ ! -e /usr/lib/$triplet/libfreeimage.so.3 ] \
   || ! fc-list 2>/dev/null | grep -qi dejavu; then
  dpkg --add-architecture $arch
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete fonts-dejavu-core \
    $(for l in $libs; do echo $l:$arch; done)
fi
if [ ! -x .mono32/usr/bin/mono-sgen ]; then
  rm -rf .mono32 && mkdir -p .mono32/debs
  (cd .mono32/debs && apt-get download mono-runtime-sgen:$arch mono-runtime-common:$arch libgdiplus:$arch)
  for deb in .mono32/debs/*.deb; do dpkg -x "$deb" .mono32; done
  sed -i "s|\$mono_libdir/|$top/.mono32/usr/lib/|g; s|/usr/lib/../lib/|$top/.mono32/usr/lib/|g" .mono32/etc/mono/config
  mkdir -p .mono32/bin
  cat > .mono32/bin/mono <<MONO
#!/bin/sh
MONO_CONFIG="$top/.mono32/etc/mono/config" LD_LIBRARY_PATH="$top/.mono32/usr/lib" exec "$top/.mono32/usr/bin/mono-sgen" "\$@"
MONO
  chmod +x .mono32/bin/mono
fi
filter=()
if .mono32/bin/mono --version >/dev/null 2>&1; then
  export PATH="$top/.mono32/bin:$PATH"
else
  echo "This CPU can't run 32-bit code: the tests run on the machine's own Mono, without the module's (Category=Module32)."
  filter=(--filter "Category!=Module32")
fi
if [ $# -eq 0 ]; then
  exec dotnet test tests/Tests.csproj -c Release "${filter[@]}"
fi
exec "$@"
