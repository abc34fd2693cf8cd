/*
 * Opens another process by id with read and query rights and reads its memory through kernel32.
 * EnumerateRegions walks the address space lazily and yields committed, private, readable and
 * writable regions. The TryRead methods copy a typed value or a byte span from an address, both
 * through TryReadRaw and the one handle opened in the constructor. That handle lives until
 * Dispose; the Process object passed in is not disposed here.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal sealed class ProcessMemory : IDisposable
{
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint MEM_COMMIT = 0x1000;
    private const uint MEM_PRIVATE = 0x20000;
    private const uint PAGE_NOACCESS = 0x0001;
    private const uint PAGE_READWRITE = 0x0004;
    private const uint PAGE_WRITECOPY = 0x0008;
    private const uint PAGE_GUARD = 0x0100;

    private readonly SafeProcessHandle processHandle;
    private readonly Process process;

    public ProcessMemory(Process process)
    {
        this.process = process;
        processHandle = OpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, process.Id);
        if (processHandle.IsInvalid)
        {
            // The error code is read before Dispose so the handle cleanup cannot overwrite it; a
            // failed open throws rather than leaving an unusable instance.
            int error = Marshal.GetLastWin32Error();
            processHandle.Dispose();
            throw new Win32Exception(error, "Could not open the process for reading.");
        }
    }

    public Process TargetProcess => process;

    public IEnumerable<(ulong Start, ulong Size)> EnumerateRegions()
    {
        nuint memoryInformationSize = (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();

        // The walk runs from 0x10000 up to 0x7FFFFFFFFFFF, one region per query.
        ulong address = 0x10000;
        while (address < 0x7FFFFFFFFFFF)
        {
            if (VirtualQueryEx(processHandle, address, out MEMORY_BASIC_INFORMATION memoryBasicInformation, memoryInformationSize) == 0)
            {
                // A failed query ends the sequence instead of throwing.
                yield break;
            }

            ulong regionEnd = memoryBasicInformation.BaseAddress + memoryBasicInformation.RegionSize;
            // Stops when a region does not move the address forward, which also catches wraparound
            // of the addition and so prevents an endless loop.
            if (regionEnd <= address)
            {
                yield break;
            }

            // Skips no-access and guard pages, requires read-write or write-copy protection, and
            // drops regions larger than 0x20000000 bytes (512 MiB).
            if (memoryBasicInformation.State == MEM_COMMIT &&
                memoryBasicInformation.Type == MEM_PRIVATE &&
                (memoryBasicInformation.Protect & (PAGE_NOACCESS | PAGE_GUARD)) == 0 &&
                (memoryBasicInformation.Protect & (PAGE_READWRITE | PAGE_WRITECOPY)) != 0 &&
                memoryBasicInformation.RegionSize <= 0x20000000)
            {
                yield return (memoryBasicInformation.BaseAddress, memoryBasicInformation.RegionSize);
            }

            address = regionEnd;
        }
    }

    public unsafe bool TryReadValue<T>(ulong address, out T value) where T : unmanaged
    {
        T result;
        bool success = TryReadRaw(address, &result, sizeof(T));
        // On failure the caller gets default(T), not a partly filled value.
        value = success ? result : default;
        return success;
    }

    public unsafe bool TryReadBytes(ulong address, Span<byte> buffer)
    {
        fixed (byte* pResult = &buffer.GetPinnableReference())
        {
            return TryReadRaw(address, pResult, buffer.Length);
        }
    }

    private unsafe bool TryReadRaw(ulong address, void* pResult, int length)
    {
        // Address 0 is rejected before any call, and a short read counts as failure, so callers
        // get every byte or false.
        return address != 0 && ReadProcessMemory(processHandle, address, pResult, (nuint)length, out nuint bytesRead) && (nint)bytesRead == length;
    }

    public void Dispose()
    {
        processHandle.Dispose();
    }

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint processAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", EntryPoint = "VirtualQueryEx")]
    private static extern nuint VirtualQueryEx(SafeProcessHandle processHandle, ulong address, out MEMORY_BASIC_INFORMATION memoryBasicInformation, nuint memoryBasicInformationLength);

    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")]
    private static extern unsafe bool ReadProcessMemory(SafeProcessHandle processHandle, ulong baseAddress, void* buffer, nuint bufferLength, out nuint bytesRead);

#pragma warning disable IDE1006
    /// <summary>
    /// Field order and the two padding fields follow the 64-bit layout, so Marshal.SizeOf matches
    /// what VirtualQueryEx writes.
    /// </summary>
    private struct MEMORY_BASIC_INFORMATION
    {
        public ulong BaseAddress;
        public ulong AllocationBase;
        public uint AllocationProtect;
        public uint __alignment1;
        public ulong RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
        public uint __alignment2;
    }
#pragma warning restore IDE1006
}
