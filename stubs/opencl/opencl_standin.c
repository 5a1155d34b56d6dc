/*
 * GPU stand-in for machines without a GPU.
 *
 * Built as libOpenCL.dll.so, the name .NET probes on Linux for [DllImport("OpenCL.dll")], so that
 * OpenClGpuBackend (GpuBackends.cs) runs unchanged on a real OpenCL runtime: PoCL, which computes on the CPU.
 * Every exported cl* function is handed on to the system's libOpenCL.so.1 (ocl-icd). The one change: when
 * clGetDeviceIDs is asked for a GPU and the platform has none, it answers with the platform's CPU device.
 * No answer is made up here; all work and all results come from the real runtime. It is linked against
 * libOpenCL.so.1, so where that runtime is missing the stand-in does not load and the GPU tests stay UnableToVerify.
 */
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int32_t cl_int;
typedef uint32_t cl_uint;
typedef uint64_t cl_bitfield;
typedef void *obj; /* platform, device, context, queue, mem, program, kernel, event */
typedef void (*notify_fn)(void);

#define CL_DEVICE_NOT_FOUND (-1)
#define CL_DEVICE_TYPE_CPU (1ULL << 1)
#define CL_DEVICE_TYPE_GPU (1ULL << 2)

static void *real(const char *name)
{
    static void *lib;
    if (!lib && !(lib = dlopen("libOpenCL.so.1", RTLD_NOW | RTLD_LOCAL))) {
        fprintf(stderr, "OpenCL GPU stand-in: %s\n", dlerror());
        abort();
    }
    void *fn = dlsym(lib, name);
    if (!fn) {
        fprintf(stderr, "OpenCL GPU stand-in: %s missing in libOpenCL.so.1\n", name);
        abort();
    }
    return fn;
}

/* FORWARD(return type, name, (parameters), (arguments)) defines name as a call of the real name. */
#define FORWARD(ret, name, params, args) \
    ret name params { static ret (*fn) params; if (!fn) fn = (ret (*) params)real(#name); return fn args; }

FORWARD(cl_int, clGetPlatformIDs, (cl_uint n, obj *platforms, cl_uint *ret), (n, platforms, ret))
FORWARD(cl_int, clGetDeviceInfo, (obj d, cl_uint p, size_t size, void *value, size_t *ret), (d, p, size, value, ret))
FORWARD(obj, clCreateContext, (const intptr_t *props, cl_uint n, const obj *devices, notify_fn notify, void *user, cl_int *err),
        (props, n, devices, notify, user, err))
FORWARD(obj, clCreateCommandQueue, (obj c, obj d, cl_bitfield props, cl_int *err), (c, d, props, err))
FORWARD(obj, clCreateBuffer, (obj c, cl_bitfield flags, size_t size, void *host, cl_int *err), (c, flags, size, host, err))
FORWARD(cl_int, clEnqueueWriteBuffer, (obj q, obj m, cl_uint blocking, size_t off, size_t size, const void *ptr, cl_uint n, const obj *wait, obj *ev),
        (q, m, blocking, off, size, ptr, n, wait, ev))
FORWARD(cl_int, clEnqueueReadBuffer, (obj q, obj m, cl_uint blocking, size_t off, size_t size, void *ptr, cl_uint n, const obj *wait, obj *ev),
        (q, m, blocking, off, size, ptr, n, wait, ev))
FORWARD(obj, clCreateProgramWithSource, (obj c, cl_uint n, const char **src, const size_t *lengths, cl_int *err), (c, n, src, lengths, err))
FORWARD(cl_int, clBuildProgram, (obj p, cl_uint n, const obj *devices, const char *options, notify_fn notify, void *user),
        (p, n, devices, options, notify, user))
FORWARD(cl_int, clGetProgramBuildInfo, (obj p, obj d, cl_uint param, size_t size, void *value, size_t *ret), (p, d, param, size, value, ret))
FORWARD(obj, clCreateKernel, (obj p, const char *name, cl_int *err), (p, name, err))
FORWARD(cl_int, clSetKernelArg, (obj k, cl_uint index, size_t size, const void *value), (k, index, size, value))
FORWARD(cl_int, clEnqueueNDRangeKernel, (obj q, obj k, cl_uint dims, const size_t *off, const size_t *global, const size_t *local, cl_uint n, const obj *wait, obj *ev),
        (q, k, dims, off, global, local, n, wait, ev))
FORWARD(cl_int, clFinish, (obj q), (q))
FORWARD(cl_int, clReleaseMemObject, (obj o), (o))
FORWARD(cl_int, clReleaseKernel, (obj o), (o))
FORWARD(cl_int, clReleaseProgram, (obj o), (o))
FORWARD(cl_int, clReleaseCommandQueue, (obj o), (o))
FORWARD(cl_int, clReleaseContext, (obj o), (o))

cl_int clGetDeviceIDs(obj platform, cl_bitfield type, cl_uint n, obj *devices, cl_uint *ret)
{
    static cl_int (*fn)(obj, cl_bitfield, cl_uint, obj *, cl_uint *);
    if (!fn) fn = (cl_int (*)(obj, cl_bitfield, cl_uint, obj *, cl_uint *))real("clGetDeviceIDs");
    cl_uint found = 0;
    cl_int err = fn(platform, type, n, devices, &found);
    if (type == CL_DEVICE_TYPE_GPU && (err == CL_DEVICE_NOT_FOUND || (err == 0 && found == 0)))
        return fn(platform, CL_DEVICE_TYPE_CPU, n, devices, ret); /* the GPU stand-in: PoCL's CPU device */
    if (ret) *ret = found;
    return err;
}
