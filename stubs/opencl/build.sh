#!/usr/bin/env bash
# Builds the OpenCL GPU stand-in (opencl_standin.c) into stubs/opencl/libOpenCL.dll.so.
# Needs gcc and the OpenCL runtime: apt-get install gcc ocl-icd-libopencl1 pocl-opencl-icd
set -euo pipefail
cd "$(dirname "$0")"
gcc -O2 -Wall -Wextra -Werror -shared -fPIC -o libOpenCL.dll.so opencl_standin.c -ldl -Wl,--no-as-needed -l:libOpenCL.so.1
echo "built $(pwd)/libOpenCL.dll.so"
