#!/bin/sh
# The renderer program: the same build started with the renderer scene and the arguments it is given.
here="$(cd "$(dirname "$0")/.." && pwd)"
exec dotnet "$here/Catalogue.dll" -renderer "$@"
