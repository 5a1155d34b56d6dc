/*
 * Drives a GPU through OpenCL to check that it computes and stores data correctly. TryCreate
 * builds the backend and runs Initialize, which picks a device and opens the context and command
 * queue that every later call shares; a failure comes back as a reason string instead of an
 * exception. RunCompute uploads a fixed input, runs a small kernel over it, reads the output back
 * and recomputes each value on the CPU. RunVramPatterns sizes one device buffer from the reported
 * memory, then writes and reads back a series of byte patterns and compares every byte. Both stop
 * at the first mismatch and return a GpuBackendResult, and Dispose releases the queue and context.
 */
using System.Runtime.InteropServices;

namespace AlleVex.Core.HardwareValidation;

// Native OpenCL backend for GPU compute and VRAM pattern verification. It submits real kernels and reads every byte back.
internal sealed class OpenClGpuBackend : IDisposable
{
    /// <summary>
    /// Bit flag passed to clGetDeviceIDs so that only GPU-class devices are listed.
    /// </summary>
    private const ulong DeviceTypeGpu = 1UL << 2;
    private const ulong MemReadWrite = 1UL;
    /// <summary>
    /// Count queries such as clGetPlatformIDs are called twice: first with a null array to get the
    /// count through the out parameter, then with an array of that size.
    /// </summary>
    [DllImport("OpenCL.dll")] private static extern int clGetPlatformIDs(uint count, [Out] IntPtr[]? platforms, out uint returned);
    [DllImport("OpenCL.dll")] private static extern int clGetDeviceIDs(IntPtr platform, ulong type, uint count, [Out] IntPtr[]? devices, out uint returned);
    [DllImport("OpenCL.dll")] private static extern int clGetDeviceInfo(IntPtr device, uint parameter, UIntPtr size, IntPtr value, out UIntPtr returned);
    [DllImport("OpenCL.dll")] private static extern IntPtr clCreateContext(IntPtr properties, uint count, IntPtr[] devices, IntPtr notify, IntPtr userData, out int error);
    [DllImport("OpenCL.dll")] private static extern IntPtr clCreateCommandQueue(IntPtr context, IntPtr device, ulong properties, out int error);
    [DllImport("OpenCL.dll")] private static extern IntPtr clCreateBuffer(IntPtr context, ulong flags, UIntPtr size, IntPtr host, out int error);
    [DllImport("OpenCL.dll")] private static extern int clEnqueueWriteBuffer(IntPtr queue, IntPtr buffer, uint blocking, UIntPtr offset, UIntPtr size, IntPtr data, uint eventCount, IntPtr[]? waitList, IntPtr resultEvent);
    [DllImport("OpenCL.dll")] private static extern int clEnqueueReadBuffer(IntPtr queue, IntPtr buffer, uint blocking, UIntPtr offset, UIntPtr size, IntPtr data, uint eventCount, IntPtr[]? waitList, IntPtr resultEvent);
    [DllImport("OpenCL.dll", CharSet = CharSet.Ansi)] private static extern IntPtr clCreateProgramWithSource(IntPtr context, uint count, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] strings, UIntPtr[]? lengths, out int error);
    [DllImport("OpenCL.dll", CharSet = CharSet.Ansi)] private static extern int clBuildProgram(IntPtr program, uint count, IntPtr[] devices, string options, IntPtr notify, IntPtr userData);
    [DllImport("OpenCL.dll")] private static extern int clGetProgramBuildInfo(IntPtr program, IntPtr device, uint parameter, UIntPtr size, IntPtr value, out UIntPtr returned);
    [DllImport("OpenCL.dll", CharSet = CharSet.Ansi)] private static extern IntPtr clCreateKernel(IntPtr program, string name, out int error);
    /// <summary>
    /// Two overloads let a buffer handle or a uint be passed by reference. The size must match the
    /// kernel parameter: pointer size for a buffer, four bytes for the round count.
    /// </summary>
    [DllImport("OpenCL.dll")] private static extern int clSetKernelArg(IntPtr kernel, uint index, UIntPtr size, ref IntPtr value);
    [DllImport("OpenCL.dll")] private static extern int clSetKernelArg(IntPtr kernel, uint index, UIntPtr size, ref uint value);
    [DllImport("OpenCL.dll")] private static extern int clEnqueueNDRangeKernel(IntPtr queue, IntPtr kernel, uint dimensions, UIntPtr[]? offset, UIntPtr[] global, UIntPtr[]? local, uint eventCount, IntPtr[]? waitList, IntPtr resultEvent);
    [DllImport("OpenCL.dll")] private static extern int clFinish(IntPtr queue);
    [DllImport("OpenCL.dll")] private static extern int clReleaseMemObject(IntPtr value);
    [DllImport("OpenCL.dll")] private static extern int clReleaseKernel(IntPtr value);
    [DllImport("OpenCL.dll")] private static extern int clReleaseProgram(IntPtr value);
    [DllImport("OpenCL.dll")] private static extern int clReleaseCommandQueue(IntPtr value);
    [DllImport("OpenCL.dll")] private static extern int clReleaseContext(IntPtr value);
    /// <summary>
    /// Set by Initialize and shared by every buffer, program and transfer. They stay zero until a
    /// device is chosen, which lets Dispose skip handles that were never created.
    /// </summary>
    private IntPtr _context, _queue, _device;
    public string DeviceName { get; private set; } = "";
    public ulong GlobalMemoryBytes { get; private set; }
    public ulong MaximumAllocationBytes { get; private set; }

    /// <summary>
    /// Returns true with a ready backend, or false with backend null and a reason. If Initialize
    /// throws partway, for example after the context exists but queue creation fails, the partial
    /// object is disposed before the exception becomes the reason. A missing OpenCL.dll surfaces as
    /// DllNotFoundException on the first native call.
    /// </summary>
    public static bool TryCreate(out OpenClGpuBackend? backend, out string reason)
    {
        backend = null;
        try { var created = new OpenClGpuBackend(); try { created.Initialize(); } catch { created.Dispose(); throw; } backend = created; reason = $"OpenCL GPU device ready: {created.DeviceName}"; return true; }
        catch (DllNotFoundException) { reason = "OpenCL.dll is not installed by the GPU driver."; return false; }
        catch (EntryPointNotFoundException ex) { reason = $"The installed OpenCL runtime is incomplete: {ex.Message}"; return false; }
        catch (Exception ex) { reason = $"OpenCL GPU initialization failed: {ex.Message}"; return false; }
    }

    /// <summary>
    /// Works on a fixed array of 1,048,576 uints, so the data size does not depend on iterations.
    /// Iterations only sets the per-element round count, clamped to 1..5000 (0 becomes 1, 10000
    /// becomes 5000). Buffers, program and kernel are created on each call, and the finally block
    /// releases whichever of them were created. Cancellation is checked before dispatch and per
    /// element during verification, not while the kernel runs.
    /// </summary>
    public GpuBackendResult RunCompute(int iterations, IProgress<double>? progress, CancellationToken token)
    {
        const int n = 1 << 20;
        var input = new uint[n]; var output = new uint[n];
        // Deterministic input, so each element starts from a known value that the host reuses when
        // it recomputes the expected result.
        for (var i = 0; i < n; i++) input[i] = (uint)(i * 0x9E3779B9 ^ 0xA5A55A5A);
        ulong bytes = (ulong)n * sizeof(uint);
        IntPtr inBuffer = IntPtr.Zero, outBuffer = IntPtr.Zero, program = IntPtr.Zero, kernel = IntPtr.Zero;
        try
        {
            inBuffer = CreateBuffer(bytes); outBuffer = CreateBuffer(bytes);
            Write(inBuffer, input, bytes);
            // The kernel name must match the string given to clCreateKernel, and its three
            // parameters match argument indices 0, 1 and 2 set below.
            const string source = """
            __kernel void garreto_verify(__global const uint* input, __global uint* output, uint rounds) {
              size_t i=get_global_id(0); uint v=input[i];
              for(uint r=0;r<rounds;r++){ v=v*1664525u+1013904223u; v^=(v>>13); v=(v<<7)|(v>>25); }
              output[i]=v;
            }
            """;
            program = CreateProgram(source);
            int error; kernel = CheckHandle(clCreateKernel(program, "garreto_verify", out error), error, "clCreateKernel");
            Check(clSetKernelArg(kernel, 0, (UIntPtr)IntPtr.Size, ref inBuffer), "clSetKernelArg(input)");
            Check(clSetKernelArg(kernel, 1, (UIntPtr)IntPtr.Size, ref outBuffer), "clSetKernelArg(output)");
            var rounds = (uint)Math.Clamp(iterations, 1, 5000);
            Check(clSetKernelArg(kernel, 2, (UIntPtr)sizeof(uint), ref rounds), "clSetKernelArg(rounds)");
            token.ThrowIfCancellationRequested();
            // A one-dimensional range of n work items, one per element. A null local size leaves
            // the work-group size to the driver.
            Check(clEnqueueNDRangeKernel(_queue, kernel, 1, null, [(UIntPtr)n], null, 0, null, IntPtr.Zero), "clEnqueueNDRangeKernel");
            // clFinish blocks until the kernel has completed, so the readback sees final results.
            Check(clFinish(_queue), "clFinish"); progress?.Report(70);
            Read(outBuffer, output, bytes);
            var mismatches = new List<VerificationMismatch>();
            for (var i = 0; i < n; i++)
            {
                token.ThrowIfCancellationRequested();
                uint expected = input[i];
                // Repeats the kernel's multiply-add, shift-xor and rotate-left-by-7 steps on the
                // CPU with the same round count. Any bit difference in the output counts as a
                // mismatch.
                for (uint r = 0; r < rounds; r++) { expected = expected * 1664525u + 1013904223u; expected ^= expected >> 13; expected = (expected << 7) | (expected >> 25); }
                // Only the first failing element is recorded, with its byte offset (element 3
                // gives offset 12), and then verification stops.
                if (output[i] != expected) { mismatches.Add(new VerificationMismatch { Phase = "OpenCL compute readback", Offset = i * sizeof(uint), Expected = $"0x{expected:X8}", Actual = $"0x{output[i]:X8}" }); break; }
            }
            progress?.Report(100);
            // BytesVerified reports the size of one buffer, 4 MiB.
            return new(DeviceName, bytes, mismatches, ["OpenCL kernel compiled", "GPU compute dispatched", "GPU result buffer read back", "Every uint result verified"]);
        }
        finally { if (kernel != IntPtr.Zero) clReleaseKernel(kernel); if (program != IntPtr.Zero) clReleaseProgram(program); if (outBuffer != IntPtr.Zero) clReleaseMemObject(outBuffer); if (inBuffer != IntPtr.Zero) clReleaseMemObject(inBuffer); }
    }

    public GpuBackendResult RunVramPatterns(int allocationPercent, IProgress<double>? progress, CancellationToken token)
    {
        // The size is a clamped 1..80 percent of global memory, capped at half the largest single
        // allocation and at 512 MiB, with an 8 MiB floor. Example: 8 GiB global memory, 25 percent
        // and a 2 GiB maximum allocation give requested = 2 GiB and deviceLimited = min(1 GiB, 512
        // MiB) = 512 MiB, so bytes = 512 MiB.
        var requested = GlobalMemoryBytes * (ulong)Math.Clamp(allocationPercent, 1, 80) / 100;
        var deviceLimited = Math.Min(MaximumAllocationBytes / 2, 512UL * 1024 * 1024);
        // Without this check, Math.Max below would pick the 8 MiB floor even when that exceeds the
        // driver's halved limit.
        if (deviceLimited < 8UL * 1024 * 1024) throw new InvalidOperationException("The OpenCL driver reported less than 8 MiB safe allocation capacity.");
        var bytes = Math.Max(8UL * 1024 * 1024, Math.Min(requested, deviceLimited));
        if (bytes > int.MaxValue) bytes = int.MaxValue;
        // Host memory use is twice bytes: pattern holds what is written and read receives the
        // device copy. One device buffer is reused by every pass, and each pass overwrites all of
        // it.
        var pattern = new byte[(int)bytes]; var read = new byte[(int)bytes];
        var buffer = CreateBuffer(bytes);
        var mismatches = new List<VerificationMismatch>(); var checks = new List<string>();
        // The eight patterns run in this order. In walking one, a single set bit moves with the
        // byte index: byte 0 is 0x01, byte 3 is 0x08, and byte 8 wraps back to 0x01. Walking zero
        // is its complement, so byte 0 is 0xFE. The address pattern XORs the low three bytes of
        // the index, so index 0x0102 gives 0x03.
        var fills = new (string Name, Action<byte[]> Fill)[]
        {
            ("zeros", b => Array.Fill<byte>(b,0x00)), ("ones", b => Array.Fill<byte>(b,0xFF)),
            ("alternating AA", b => Array.Fill<byte>(b,0xAA)), ("alternating 55", b => Array.Fill<byte>(b,0x55)),
            ("walking one", b => { for (var i=0;i<b.Length;i++) b[i]=(byte)(1<<(i&7)); }),
            ("walking zero", b => { for (var i=0;i<b.Length;i++) b[i]=(byte)~(1<<(i&7)); }),
            ("address", b => { for(var i=0;i<b.Length;i++) b[i]=(byte)((i ^ (i>>8) ^ (i>>16))&0xFF); }),
            ("pseudo-random", FillDeterministic)
        };
        try
        {
            for (var pass=0;pass<fills.Length;pass++)
            {
                token.ThrowIfCancellationRequested();
                // read is cleared before each transfer so that bytes left from the previous pass
                // cannot stand in for a failed read. Write and Read block, so the comparison sees
                // the finished transfer.
                fills[pass].Fill(pattern); Array.Clear(read); Write(buffer, pattern, bytes); Read(buffer, read, bytes);
                for(var i=0;i<pattern.Length;i++) if(pattern[i]!=read[i]) { mismatches.Add(new VerificationMismatch { Phase = $"VRAM {fills[pass].Name}", Offset = i, Expected = $"0x{pattern[i]:X2}", Actual = $"0x{read[i]:X2}" }); break; }
                // Progress rises in eighths: pass 0 reports 12.5 and the last pass reports 100.
                checks.Add($"{fills[pass].Name}: {pattern.Length:N0} bytes written, read back and verified"); progress?.Report((pass+1.0)/fills.Length*100);
                // After the first mismatch, the same pattern is written and read once more, and
                // any second mismatch is logged as a retest entry. A repeating fault therefore
                // yields two entries and a one-off yields one. Either way, no further patterns
                // run.
                if (mismatches.Count>0) { Write(buffer, pattern, bytes); Array.Clear(read); Read(buffer, read, bytes); for(var i=0;i<pattern.Length;i++) if(pattern[i]!=read[i]) { mismatches.Add(new VerificationMismatch { Phase = $"VRAM retest {fills[pass].Name}", Offset = i, Expected = $"0x{pattern[i]:X2}", Actual = $"0x{read[i]:X2}" }); break; } break; }
            }
            return new(DeviceName, bytes, mismatches, checks);
        }
        finally { clReleaseMemObject(buffer); }
    }

    /// <summary>
    /// Uses the first platform that reports at least one GPU, and the first GPU on that platform.
    /// Platforms whose device query fails or returns zero devices are skipped. The context and
    /// queue are created for that single device, and then its name and memory sizes are read.
    /// </summary>
    private void Initialize()
    {
        Check(clGetPlatformIDs(0, null, out var platformCount), "clGetPlatformIDs(count)");
        if (platformCount == 0) throw new InvalidOperationException("No OpenCL platforms were found.");
        var platforms = new IntPtr[platformCount]; Check(clGetPlatformIDs(platformCount, platforms, out _), "clGetPlatformIDs");
        foreach (var platform in platforms)
        {
            if (clGetDeviceIDs(platform, DeviceTypeGpu, 0, null, out var deviceCount) != 0 || deviceCount == 0) continue;
            var devices = new IntPtr[deviceCount]; Check(clGetDeviceIDs(platform, DeviceTypeGpu, deviceCount, devices, out _), "clGetDeviceIDs");
            _device = devices[0]; int error;
            _context = CheckHandle(clCreateContext(IntPtr.Zero, 1, [_device], IntPtr.Zero, IntPtr.Zero, out error), error, "clCreateContext");
            _queue = CheckHandle(clCreateCommandQueue(_context, _device, 0, out error), error, "clCreateCommandQueue");
            DeviceName = GetDeviceString(_device, 0x102B); GlobalMemoryBytes = GetDeviceUlong(_device, 0x101F); MaximumAllocationBytes = GetDeviceUlong(_device, 0x1010);
            return;
        }
        throw new InvalidOperationException("No GPU-class OpenCL device was found.");
    }
    private IntPtr CreateBuffer(ulong bytes) { var handle = clCreateBuffer(_context, MemReadWrite, (UIntPtr)bytes, IntPtr.Zero, out var error); return CheckHandle(handle, error, "clCreateBuffer"); }
    /// <summary>
    /// Write and Read pin the managed array so the garbage collector cannot move it while native
    /// code copies. Both transfers block, so unpinning afterward is valid. data must hold at least
    /// bytes bytes, starting at offset zero.
    /// </summary>
    private void Write(IntPtr buffer, Array data, ulong bytes) { var pin = GCHandle.Alloc(data, GCHandleType.Pinned); try { Check(clEnqueueWriteBuffer(_queue, buffer, 1, UIntPtr.Zero, (UIntPtr)bytes, pin.AddrOfPinnedObject(), 0, null, IntPtr.Zero), "clEnqueueWriteBuffer"); } finally { pin.Free(); } }
    private void Read(IntPtr buffer, Array data, ulong bytes) { var pin = GCHandle.Alloc(data, GCHandleType.Pinned); try { Check(clEnqueueReadBuffer(_queue, buffer, 1, UIntPtr.Zero, (UIntPtr)bytes, pin.AddrOfPinnedObject(), 0, null, IntPtr.Zero), "clEnqueueReadBuffer"); } finally { pin.Free(); } }
    /// <summary>
    /// Builds for the selected device with -cl-std=CL1.2. If the build fails, the log is fetched,
    /// the program is released, and the exception carries both the error code and the log. On
    /// success the caller owns the program and must release it.
    /// </summary>
    private IntPtr CreateProgram(string source) { var program = CheckHandle(clCreateProgramWithSource(_context, 1, [source], null, out var error), error, "clCreateProgramWithSource"); error = clBuildProgram(program, 1, [_device], "-cl-std=CL1.2", IntPtr.Zero, IntPtr.Zero); if (error != 0) { string log = GetProgramBuildLog(program, _device); clReleaseProgram(program); throw new InvalidOperationException($"OpenCL build failed ({error}): {log}"); } return program; }
    /// <summary>
    /// Uses a fixed seed and the same multiply-add step as the compute kernel, taking the top eight
    /// bits of the state for each byte, so every run writes identical data.
    /// </summary>
    private static void FillDeterministic(byte[] data) { uint value = 0xC001_D00D; for (var i = 0; i < data.Length; i++) { value = value * 1664525 + 1013904223; data[i] = (byte)(value >> 24); } }
    /// <summary>
    /// The first call returns only the size; the second fills an unmanaged buffer of that size.
    /// Trailing NUL characters are then trimmed.
    /// </summary>
    private static string GetDeviceString(IntPtr device, uint parameter) { Check(clGetDeviceInfo(device, parameter, UIntPtr.Zero, IntPtr.Zero, out var size), "clGetDeviceInfo(size)"); var pointer = Marshal.AllocHGlobal(checked((int)size.ToUInt64())); try { Check(clGetDeviceInfo(device, parameter, size, pointer, out _), "clGetDeviceInfo"); return Marshal.PtrToStringAnsi(pointer)?.TrimEnd('\0') ?? "Unknown GPU"; } finally { Marshal.FreeHGlobal(pointer); } }
    /// <summary>
    /// Reads exactly eight bytes, so the parameter must be one whose value is a 64-bit integer.
    /// </summary>
    private static ulong GetDeviceUlong(IntPtr device, uint parameter) { var pointer = Marshal.AllocHGlobal(8); try { Check(clGetDeviceInfo(device,parameter,(UIntPtr)8,pointer,out _),"clGetDeviceInfo"); return (ulong)Marshal.ReadInt64(pointer); } finally { Marshal.FreeHGlobal(pointer); } }
    /// <summary>
    /// Return codes are not checked here, so a failing log query still lets CreateProgram throw its
    /// build error. A zero size yields "No build log".
    /// </summary>
    private static string GetProgramBuildLog(IntPtr program, IntPtr device) { clGetProgramBuildInfo(program, device, 0x1183, UIntPtr.Zero, IntPtr.Zero, out var size); if (size == UIntPtr.Zero) return "No build log"; var pointer = Marshal.AllocHGlobal(checked((int)size.ToUInt64())); try { clGetProgramBuildInfo(program,device,0x1183,size,pointer,out _); return Marshal.PtrToStringAnsi(pointer) ?? ""; } finally { Marshal.FreeHGlobal(pointer); } }
    /// <summary>
    /// The error code is checked before the handle, so a failing call reports its code rather than
    /// a null-handle message.
    /// </summary>
    private static IntPtr CheckHandle(IntPtr handle, int error, string operation) { Check(error, operation); if (handle == IntPtr.Zero) throw new InvalidOperationException($"{operation} returned a null handle."); return handle; }
    private static void Check(int error, string operation) { if (error != 0) throw new InvalidOperationException($"{operation} failed with OpenCL error {error}."); }
    /// <summary>
    /// Releases the queue before the context and zeroes each handle, so a second call does nothing.
    /// </summary>
    public void Dispose() { if (_queue != IntPtr.Zero) { clReleaseCommandQueue(_queue); _queue = IntPtr.Zero; } if (_context != IntPtr.Zero) { clReleaseContext(_context); _context = IntPtr.Zero; } }
}

/// <summary>
/// BytesVerified is the size of the one buffer checked, not a total across passes. Checks holds
/// fixed steps for compute and one line per pass for VRAM.
/// </summary>
internal sealed record GpuBackendResult(string DeviceName, ulong BytesVerified, List<VerificationMismatch> Mismatches, IEnumerable<string> Checks);
