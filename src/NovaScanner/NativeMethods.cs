/*
 * Wraps the Win32 calls used by the scanner agents behind small static methods. The process and
 * thread helpers open a handle, do one job, and close the handle in a finally block. They return
 * null or an empty result when the handle can't be opened. Memory walks and region-head reads
 * return raw data, and LooksLikePe and LooksLikeStrippedPe classify those bytes without touching
 * the target process again. Signature checks go through the Trust helper, which marshals an info
 * object and runs WinVerifyTrust's verify step and then its close step. VerifyFileFull calls Trust
 * once for the file and, when there is no embedded signature, again for the system catalog that
 * holds the file's hash.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Bralaria;

/// <summary>
/// Win32 interop for the scanner agents, the Verifier and HostFacts: address-space walks,
/// remote reads, thread start addresses, Authenticode (embedded and catalog), window enumeration.
/// </summary>
internal static class NativeMethods
{
    private const uint ProcessQueryInformation = 0x0400, ProcessVmRead = 0x0010, ThreadQueryInformation = 0x0040;
    private const uint MemCommit = 0x1000, MemPrivate = 0x20000, MemImage = 0x1000000;
    /// <summary>
    /// PageExecuteAny is the union of the four execute protections (0x10, 0x20, 0x40, 0x80), so one
    /// AND tells whether a region can run code.
    /// </summary>
    private const uint PageExecuteReadWrite = 0x40, PageExecuteWriteCopy = 0x80, PageExecuteAny = 0xF0;
    /// <summary>
    /// Information class for NtQueryInformationThread that yields the thread's start address.
    /// </summary>
    private const int ThreadQuerySetWin32StartAddress = 9;
    private const int GwlExStyle = -20;
    private const int WsExTopMost = 0x8, WsExTransparent = 0x20, WsExLayered = 0x80000;
    /// <summary>
    /// The HRESULT WinVerifyTrust returns when a file has no embedded signature; in VerifyFileFull
    /// it is the only result that leads to the catalog lookup.
    /// </summary>
    internal const int TrustENoSignature = unchecked((int)0x800B0100);
    /// <summary>
    /// No UI and no revocation checks, so verification never prompts and never goes to the network;
    /// the union choice says whether pInfo points at file or catalog info.
    /// </summary>
    private const uint WtdUiNone = 2, WtdRevokeNone = 0, WtdChoiceFile = 1, WtdChoiceCatalog = 2;
    private const uint WtdStateActionVerify = 1, WtdStateActionClose = 2;
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// One committed region. Private and ImageBacked come from the region type, so mapped (section)
    /// memory has both set to false.
    /// </summary>
    internal sealed class MemRegion
    {
        public ulong Base, Size;
        public bool Executable, WritableAndExecutable, Private, ImageBacked;
    }

    internal sealed class WindowInfo
    {
        public int Pid;
        public string Title = "";
        public string ClassName = "";
        public bool Visible, Layered, TopMost, ClickThrough;
        public int Width, Height;
        /// <summary>
        /// The product is widened before the multiply; for example, 50,000 × 50,000 = 2,500,000,000
        /// would overflow int.
        /// </summary>
        public long Area => (long)Width * Height;
    }

    // ── memory ──────────────────────────────────────────────────────────

    /// <summary>Committed regions of a process, at most <paramref name="maxRegions"/>; null where it can't be opened.</summary>
    internal static List<MemRegion>? QueryMemoryRegions(int pid, int maxRegions)
    {
        // Query rights are needed for VirtualQueryEx; read rights are taken too, though only
        // queries follow.
        IntPtr h = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var list = new List<MemRegion>();
            ulong addr = 0;
            var size = (nuint)Marshal.SizeOf<MemoryBasicInformation>();
            // The walk ends when VirtualQueryEx returns 0, past the top of user space or on
            // failure. The cap counts only committed regions that are added, so free and reserved
            // regions don't use it up. A cap of zero or less gives an empty list, not null.
            while (list.Count < maxRegions && VirtualQueryEx(h, unchecked((nint)addr), out var mbi, size) != 0)
            {
                // The cast goes through long so the nint's bit pattern carries over unchanged into
                // the ulong.
                ulong start = unchecked((ulong)(long)mbi.BaseAddress), length = mbi.RegionSize;
                if (mbi.State == MemCommit)
                {
                    // The low byte holds the base protection; modifier bits such as PAGE_GUARD
                    // (0x100) sit above it. For example, 0x140 masks to 0x40 and still counts as
                    // writable and executable.
                    uint protect = mbi.Protect & 0xFF;
                    list.Add(new MemRegion
                    {
                        Base = start,
                        Size = length,
                        Executable = (protect & PageExecuteAny) != 0,
                        WritableAndExecutable = protect is PageExecuteReadWrite or PageExecuteWriteCopy,
                        Private = mbi.Type == MemPrivate,
                        ImageBacked = mbi.Type == MemImage,
                    });
                }
                // The next query starts at the end of this region, so uncommitted regions still
                // move the walk forward.
                ulong next = start + length;
                if (next <= addr) break;   // wrapped at the top of the address space
                addr = next;
            }
            return list;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The first <paramref name="count"/> bytes at each base; only the reads that succeeded.</summary>
    internal static Dictionary<ulong, byte[]> ReadRegionHeads(int pid, IEnumerable<ulong> bases, int count)
    {
        // A failed open returns an empty dictionary, the same result as when every read fails.
        var heads = new Dictionary<ulong, byte[]>();
        IntPtr h = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, pid);
        if (h == IntPtr.Zero) return heads;
        try
        {
            foreach (ulong b in bases)
            {
                // Each base needs its own buffer because the buffer is stored in the dictionary;
                // reusing one would make every entry alias the last read.
                var buf = new byte[count];
                // Short reads, such as a region ending before count bytes, are dropped rather than
                // stored partly filled. A repeated base overwrites its earlier entry.
                if (ReadProcessMemory(h, unchecked((nint)b), buf, (nuint)count, out nuint read) && read == (nuint)count)
                    heads[b] = buf;
            }
        }
        finally { CloseHandle(h); }
        return heads;
    }

    /// <summary>"MZ" at offset 0 and an e_lfanew that points inside the first page.</summary>
    internal static bool LooksLikePe(byte[] head)
    {
        // 0x40 is the size of the DOS header, and e_lfanew is the int at 0x3C. For example, a head
        // with e_lfanew 0x80 passes, while 0 or 0x1000 fails.
        if (head.Length < 0x40 || head[0] != 'M' || head[1] != 'Z') return false;
        int lfanew = BitConverter.ToInt32(head, 0x3C);
        return lfanew is > 0 and < 0x1000;
    }

    /// <summary>No "MZ" at offset 0, but "PE\0\0" and an x86, x64 or Arm64 machine type within the bytes read.</summary>
    internal static bool LooksLikeStrippedPe(byte[] head)
    {
        // A head that starts with MZ is never treated as stripped, so this method and LooksLikePe
        // never both return true for the same bytes.
        if (head.Length >= 2 && head[0] == 'M' && head[1] == 'Z') return false;
        // Every offset is tried because there is no e_lfanew to follow. The bound i + 6 keeps the
        // two-byte machine field inside the buffer. For example, a signature at 0x20 followed by
        // 0x8664 at 0x24 matches; a signature with an unknown machine value is passed over.
        for (int i = 0; i + 6 <= head.Length; i++)
        {
            if (head[i] != 'P' || head[i + 1] != 'E' || head[i + 2] != 0 || head[i + 3] != 0) continue;
            if (BitConverter.ToUInt16(head, i + 4) is 0x014C or 0x8664 or 0xAA64) return true;
        }
        return false;
    }

    /// <summary>The thread's Win32 start address; null where it can't be read.</summary>
    internal static ulong? ThreadStartAddress(int tid)
    {
        // Only the query right is requested, which is enough for the start-address class.
        IntPtr h = OpenThread(ThreadQueryInformation, false, tid);
        if (h == IntPtr.Zero) return null;
        try
        {
            int status = NtQueryInformationThread(h, ThreadQuerySetWin32StartAddress, out nint start, IntPtr.Size, IntPtr.Zero);
            // A status of 0 is STATUS_SUCCESS; any other NTSTATUS gives null. The cast through
            // long keeps the address bits as they are.
            return status == 0 ? unchecked((ulong)(long)start) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>First <paramref name="count"/> bytes of an export in this process; null where it is missing.</summary>
    internal static byte[]? ReadLocalStub(string module, string export, int count)
    {
        // GetModuleHandle does not load anything, so a module that isn't already loaded in this
        // process returns null.
        IntPtr mod = GetModuleHandle(module);
        if (mod == IntPtr.Zero) return null;
        IntPtr fn = GetProcAddress(mod, export);
        if (fn == IntPtr.Zero) return null;
        var buf = new byte[count];
        // Copies the export's bytes as they currently sit in this process's memory, not as they
        // are stored in the file on disk.
        Marshal.Copy(fn, buf, 0, count);
        return buf;
    }

    // ── signatures ──────────────────────────────────────────────────────

    /// <summary>
    /// WinVerifyTrust on the embedded signature; where there is none, on the system catalog that
    /// holds the file's hash. Returns the HRESULT (0 = valid); <paramref name="catalog"/> is the
    /// catalog file used, else null.
    /// </summary>
    internal static int VerifyFileFull(string path, out string? catalog)
    {
        catalog = null;
        int hr = Trust(WtdChoiceFile, new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path });
        // A valid result, or any failure other than a missing signature, is returned as is and the
        // catalog is not consulted.
        if (hr != TrustENoSignature) return hr;

        // Windows' own binaries carry no embedded signature: their hash is signed in a catalog.
        if (!CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)) return hr;
        // From here on, every failed step returns the original no-signature HRESULT, so the caller
        // sees an unsigned file rather than a different error.
        try
        {
            byte[] hash;
            using (var fs = File.OpenRead(path))
            {
                uint size = 0;
                // This first call passes a null buffer only to learn the hash size; its return
                // value is not checked.
                CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle, ref size, null, 0);
                hash = new byte[size];
                if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle, ref size, hash, 0)) return hr;
            }
            // The last argument is zero, so this finds the first catalog listing the hash; it
            // returns zero when no catalog does.
            IntPtr info = CryptCATAdminEnumCatalogFromHash(admin, hash, (uint)hash.Length, 0, IntPtr.Zero);
            if (info == IntPtr.Zero) return hr;
            try
            {
                var cat = new CatalogInfo { cbStruct = (uint)Marshal.SizeOf<CatalogInfo>() };
                if (!CryptCATCatalogInfoFromContext(info, ref cat, 0)) return hr;
                // The hash goes to unmanaged memory because the catalog info holds a raw pointer.
                // Freeing it afterwards is fine because Trust finishes both its verify and close
                // steps before returning.
                IntPtr pHash = Marshal.AllocHGlobal(hash.Length);
                try
                {
                    Marshal.Copy(hash, 0, pHash, hash.Length);
                    // The member tag is the hash in hex, and the admin context is passed through
                    // so the catalog check uses the same context that found the catalog.
                    hr = Trust(WtdChoiceCatalog, new WinTrustCatalogInfo
                    {
                        cbStruct = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
                        pcwszCatalogFilePath = cat.wszCatalogFile,
                        pcwszMemberTag = Convert.ToHexString(hash),
                        pcwszMemberFilePath = path,
                        pbCalculatedFileHash = pHash,
                        cbCalculatedFileHash = (uint)hash.Length,
                        hCatAdmin = admin,
                    });
                }
                finally { Marshal.FreeHGlobal(pHash); }
                // This is set even when the catalog check fails, so a non-null catalog means the
                // catalog was consulted, and hr says whether it validated.
                catalog = cat.wszCatalogFile;
                return hr;
            }
            finally { CryptCATAdminReleaseCatalogContext(admin, info, 0); }
        }
        finally { CryptCATAdminReleaseContext(admin, 0); }
    }

    private static int Trust(uint choice, object info)
    {
        // StructureToPtr also allocates the info's strings separately. DestroyStructure frees
        // them, and it must run before FreeHGlobal releases the block that points to them.
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        Marshal.StructureToPtr(info, pInfo, false);
        try
        {
            // A local copy is needed because the GUID is passed by ref.
            var action = GenericVerifyV2;
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = choice,
                pInfo = pInfo,
                dwStateAction = WtdStateActionVerify,
            };
            // A window handle of -1 means there is no interactive user. The verify step stores its
            // state in data.hWVTStateData.
            int hr = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The close step reuses the same data to release that state; its result is ignored and
            // the verify result is returned.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return hr;
        }
        finally
        {
            Marshal.DestroyStructure(pInfo, info.GetType());
            Marshal.FreeHGlobal(pInfo);
        }
    }

    // ── windows and identity ────────────────────────────────────────────

    /// <summary>The top-level windows.</summary>
    internal static List<WindowInfo> EnumerateWindows()
    {
        // EnumWindows is synchronous, so the list is complete when it returns, and the lambda
        // stays alive for the whole call.
        var list = new List<WindowInfo>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out int pid);
            // The extended style bits supply the layered, top-most and click-through flags below.
            int ex = GetWindowLong(hwnd, GwlExStyle);
            GetWindowRect(hwnd, out var r);
            // The 256-character buffers cut off longer titles and class names.
            var title = new StringBuilder(256);
            GetWindowText(hwnd, title, title.Capacity);
            var cls = new StringBuilder(256);
            GetClassName(hwnd, cls, cls.Capacity);
            list.Add(new WindowInfo
            {
                Pid = pid,
                Title = title.ToString(),
                ClassName = cls.ToString(),
                Visible = IsWindowVisible(hwnd),
                Layered = (ex & WsExLayered) != 0,
                TopMost = (ex & WsExTopMost) != 0,
                ClickThrough = (ex & WsExTransparent) != 0,
                Width = r.Right - r.Left,
                Height = r.Bottom - r.Top,
            });
            // Returning true continues the enumeration; false would stop it after the first
            // window.
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// Checks whether the current process token is in the built-in Administrators role.
    /// </summary>
    internal static bool IsAdmin()
    {
        // Disposing the identity releases its token handle.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // ── declarations ────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        /// <summary>
        /// Sequential layout pads before RegionSize and after Type on 64-bit, matching the native
        /// struct's partition field and its trailing alignment.
        /// </summary>
        public nint BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public nuint RegionSize;
        public uint State, Protect, Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The catalog path is stored inline as a fixed 260-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    /// <summary>
    /// A zero hFile makes WinVerifyTrust open the file by its path itself; the path marshals as a
    /// pointer to a Unicode string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath = "";
        public IntPtr hFile, pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustCatalogInfo
    {
        public uint cbStruct, dwCatalogVersion;
        public string pcwszCatalogFilePath = "", pcwszMemberTag = "", pcwszMemberFilePath = "";
        public IntPtr hMemberFile, pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext, hCatAdmin;
    }

    /// <summary>
    /// Field order must match the native WINTRUST_DATA exactly, and cbStruct tells WinVerifyTrust
    /// which layout it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pInfo;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenThread(uint access, bool inherit, int tid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern nuint VirtualQueryEx(IntPtr process, nint address, out MemoryBasicInformation info, nuint length);

    [DllImport("kernel32.dll")]
    private static extern bool ReadProcessMemory(IntPtr process, nint address, [Out] byte[] buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string module);

    /// <summary>
    /// GetProcAddress exists only in an ANSI form, hence Ansi with ExactSpelling.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationThread(IntPtr thread, int infoClass, out nint info, int length, IntPtr returnLength);

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string hashAlgorithm, IntPtr strongHashPolicy, uint flags);

    /// <summary>
    /// A null hash asks only for the size; the SafeFileHandle is kept open for the duration of the
    /// call.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, SafeFileHandle file, ref uint size, byte[]? hash, uint flags);

    [DllImport("wintrust.dll")]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash, uint size, uint flags, IntPtr previous);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CatalogInfo info, uint flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catInfo, uint flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);

    /// <summary>
    /// Bound to the wide-character entry point of GetWindowLong.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);
}
