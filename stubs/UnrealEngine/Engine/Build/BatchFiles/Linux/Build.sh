#!/bin/sh
# Stand-in for the engine's build script (UnrealBuildTool): compiles nothing, prints its arguments
# and a success line.
echo "Build.sh $*"
echo "Result: Succeeded (stand-in engine: nothing was compiled)"
