/*
 * Installs, checks and removes a persistent set of Windows Filtering Platform block filters that
 * confine chosen programs and one AppContainer profile per owner GUID to loopback and to a single
 * public proxy endpoint. It can also start them inside that container. Each command in Main loads
 * or validates a spec, then works against the filtering engine in a transaction, with filter keys
 * derived from the owner GUID and a counter. The list of installed keys is recorded in a JSON
 * state file that later calls read back. Apply must run before Status or Launch can report the
 * fence as confirmed, and Remove deletes the same derived keys. In computer mode the fence is
 * applied twice: first with no tunnel interface, then after the engine process has created its
 * adapter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

// Persistent fail-closed address fence. It changes no adapters/proxies and owns only GUID-scoped filters.
class Guard {
    /// <summary>
    /// Sublayer that holds every filter added here; Delete refuses to remove a derived key whose
    /// filter sits in any other sublayer.
    /// </summary>
    private static readonly Guid Sub = new Guid("20d7fb7f-dd06-40bb-a517-c3f3127e74a7");
    /// <summary>
    /// Used as condition field keys in filter conditions; AppId and PackageId identify the caller,
    /// while Remote, RemotePort and LocalPort match addresses and ports.
    /// </summary>
    private static readonly Guid AppId = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971");
    private static readonly Guid PackageId = new Guid("71bc78fa-f17c-4997-a602-6abb261f351c");
    private static readonly Guid Remote = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    private static readonly Guid RemotePort = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    private static readonly Guid LocalPort = new Guid("0c1ba1af-5765-453f-af22-a8f791ac775b");
    /// <summary>
    /// Used as layer keys: bind layers for local port ownership, ALE layers for per-program
    /// connects, and packet layers for the interface-wide fence in computer mode.
    /// </summary>
    private static readonly Guid Bind4 = new Guid("1247d66d-0b60-4a15-8d44-7155d0f53a0c");
    private static readonly Guid Bind6 = new Guid("55a650e1-5f0a-4eca-a653-88f53b26aa8c");
    private static readonly Guid Interface = new Guid("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    private static readonly Guid Ale4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid Ale6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    private static readonly Guid Packet4 = new Guid("1e5c9fae-8a84-4135-a331-950b54229ecd");
    private static readonly Guid Packet6 = new Guid("a3b3ab6b-3564-488c-9117-f34e82142763");
    /// <summary>
    /// Native return codes that are tolerated instead of thrown: a missing key while scanning in
    /// Delete, and an existing sublayer in Apply.
    /// </summary>
    private const uint NotFound = 0x80320003;
    private const uint AlreadyExists = 0x80320009;
    /// <summary>
    /// Shared machine-wide folder that holds one state file per normalized owner; Save rewrites its
    /// access rules on each write.
    /// </summary>
    private static readonly string StateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrinerelCode", "AntiBan");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Input spec deserialized from JSON by Validate; its field names must match the JSON keys
    /// exactly.
    /// </summary>
    private class Spec { public string owner, mode, endpoint, engine, engineHash, config; public string[] programs; public int[] loopbackPorts; }
    /// <summary>
    /// Persisted record of one installed fence; filters holds key strings that Status checks one by
    /// one, and enginePid, engineStarted and engineHash together identify the engine process that
    /// was started.
    /// </summary>
    private class State { public string owner, mode, endpoint; public string[] filters, programs; public int[] loopbackPorts; public string fingerprint; public int enginePid; public long engineStarted; public string engineHash; }
    /// <summary>
    /// Native imports for the filtering engine, interface lookup, AppContainer profiles, process
    /// creation, job objects and token queries; most return 0 or true on success and are passed
    /// through Check or tested inline.
    /// </summary>
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmEngineOpen0")]
    private static extern uint FwpmEngineOpen0(string server, uint auth, IntPtr identity, IntPtr session, out IntPtr engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineClose0")] private static extern uint FwpmEngineClose0(IntPtr engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionBegin0")] private static extern uint FwpmTransactionBegin0(IntPtr engine, uint flags);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionCommit0")] private static extern uint FwpmTransactionCommit0(IntPtr engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionAbort0")] private static extern uint FwpmTransactionAbort0(IntPtr engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmSubLayerAdd0")] private static extern uint FwpmSubLayerAdd0(IntPtr engine, ref Sublayer sub, IntPtr sd);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterAdd0")] private static extern uint FwpmFilterAdd0(IntPtr engine, ref Filter filter, IntPtr sd, out ulong id);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterDeleteByKey0")] private static extern uint FwpmFilterDeleteByKey0(IntPtr engine, ref Guid key);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterGetByKey0")] private static extern uint FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr filter);
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmGetAppIdFromFileName0")] private static extern uint FwpmGetAppIdFromFileName0(string path, out IntPtr blob);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFreeMemory0")] private static extern void FwpmFreeMemory0(ref IntPtr ptr);
    [DllImport("iphlpapi.dll", EntryPoint = "ConvertInterfaceIndexToLuid")] private static extern uint ConvertInterfaceIndexToLuid(uint index, out ulong luid);
    [DllImport("userenv.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateAppContainerProfile")] private static extern int CreateAppContainerProfile(string name, string display, string description, IntPtr capabilities, uint count, out IntPtr sid);
    [DllImport("userenv.dll", CharSet = CharSet.Unicode, EntryPoint = "DeriveAppContainerSidFromAppContainerName")] private static extern int DeriveAppContainerSidFromAppContainerName(string name, out IntPtr sid);
    [DllImport("advapi32.dll", EntryPoint = "FreeSid")] private static extern IntPtr FreeSid(IntPtr sid);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "InitializeProcThreadAttributeList")] private static extern bool InitializeProcThreadAttributeList(
        IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "UpdateProcThreadAttribute")] private static extern bool UpdateProcThreadAttribute(
        IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);
    [DllImport("kernel32.dll", EntryPoint = "DeleteProcThreadAttributeList")] private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll", EntryPoint = "GetStdHandle")] private static extern IntPtr GetStdHandle(int n);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessW")] private static extern bool CreateProcessW(
        string app, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags,
        IntPtr environment, string cwd, ref StartInfo info, out ProcessInfo process);
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")] private static extern uint WaitForSingleObject(IntPtr handle, uint timeout);
    [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess")] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateJobObject")] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetInformationJobObject")] private static extern bool SetInformationJobObject(
        IntPtr job, int type, IntPtr info, uint length);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "AssignProcessToJobObject")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", EntryPoint = "ResumeThread")] private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")] private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken")] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation")] private static extern bool GetTokenInformation(IntPtr token, int type, IntPtr info, uint length, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "EqualSid")] private static extern bool EqualSid(IntPtr a, IntPtr b);
    /// <summary>
    /// Profile name built from the normalized owner, so "{GUID}" and the bare hex form of the same
    /// GUID name the same container.
    /// </summary>
    private static string PackageName(string owner) { return "BrinerelCode.AntiBan." + Owner(owner); }
    /// <summary>
    /// Returns a SID that the caller must release with FreeSid; with create set it creates the
    /// profile, otherwise it only derives the SID from the name.
    /// </summary>
    private static IntPtr PackageSid(string owner, bool create) {
        IntPtr sid;
        int result = create ? CreateAppContainerProfile(PackageName(owner), "BrinerelCode AntiBan", "Protected agent processes", IntPtr.Zero, 0, out sid)
            : DeriveAppContainerSidFromAppContainerName(PackageName(owner), out sid);
        // Creation fails when the profile already exists; derive the SID by name instead.
        if (result != 0) { result = DeriveAppContainerSidFromAppContainerName(PackageName(owner), out sid); if (result != 0) throw new InvalidOperationException("CONTAINER_UNAVAILABLE"); }
        return sid;
    }
    /// <summary>
    /// Turns any nonzero native result into an exception whose message carries the code as 8 hex
    /// digits, for example WFP_80320003.
    /// </summary>
    private static void Check(uint result) { if (result != 0) throw new InvalidOperationException("WFP_" + result.ToString("X8")); }
    /// <summary>
    /// Opens a local engine session; every caller closes it in a finally block.
    /// </summary>
    private static IntPtr Open() { IntPtr e; Check(FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out e)); return e; }
    private static void Admin() {
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("ELEVATION_REQUIRED");
    }
    /// <summary>
    /// Rejects non-GUID owners and returns the 32-digit form without hyphens, which feeds profile
    /// names, state paths and filter keys alike.
    /// </summary>
    private static string Owner(string owner) { Guid g; if (!Guid.TryParse(owner, out g)) throw new InvalidOperationException("INVALID_OWNER"); return g.ToString("N"); }
    private static string StatePath(string owner) { return Path.Combine(StateDir, Owner(owner) + ".json"); }
    /// <summary>
    /// Lowercase hex SHA-256, the same format as the engine hash stored in the spec and the state
    /// file.
    /// </summary>
    private static string Hash(byte[] bytes) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    private static uint Ip4(string ip) { byte[] b = IPAddress.Parse(ip).GetAddressBytes(); if (b.Length != 4) throw new InvalidOperationException("IPV4_REQUIRED"); return (uint)(b[0] << 24) | (uint)(b[1] << 16) | (uint)(b[2] << 8) | b[3]; }
    /// <summary>
    /// Checks a spec file and its engine config before anything is installed; any failed check
    /// throws with a short code, and missing JSON keys or wrong types throw from the casts instead.
    /// </summary>
    private static Spec Validate(string path) {
        // Size cap of 64 KiB, checked before the file is read or parsed.
        FileInfo info = new FileInfo(path); if (info.Length > 64*1024) throw new InvalidOperationException("SPEC_TOO_LARGE");
        Spec s = Json.Deserialize<Spec>(File.ReadAllText(path)); Owner(s.owner);
        if (s.mode != "application" && s.mode != "computer") throw new InvalidOperationException("INVALID_MODE");
        // The endpoint must parse as IPv4, and the tests below reject 0/8, 10/8, 127/8, 224 and
        // above, 169.254/16, 172.16/12 and 192.168/16.
        byte[] e = IPAddress.Parse(s.endpoint).GetAddressBytes();
        if (e.Length != 4 || e[0] == 0 || e[0] == 10 || e[0] == 127 || e[0] >= 224 || (e[0] == 169 && e[1] == 254) ||
            (e[0] == 172 && e[1] >= 16 && e[1] <= 31) || (e[0] == 192 && e[1] == 168)) throw new InvalidOperationException("PUBLIC_IP_REQUIRED");
        // Between 1 and 32 programs are allowed; each must be an absolute path to an existing
        // .exe, checked below.
        if (s.programs == null || s.programs.Length == 0 || s.programs.Length > 32) throw new InvalidOperationException("INVALID_PROGRAMS");
        // At most 8 loopback ports, and 52990 must be among them because Apply reserves that port
        // for the engine.
        if (s.loopbackPorts == null || s.loopbackPorts.Length > 8 || Array.IndexOf(s.loopbackPorts, 52990) < 0) throw new InvalidOperationException("INVALID_LOOPBACK_PORTS");
        foreach (int port in s.loopbackPorts) if (port < 1 || port > 65535) throw new InvalidOperationException("INVALID_LOOPBACK_PORTS");
        foreach (string p in s.programs) if (!Path.IsPathRooted(p) || !p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(p)) throw new InvalidOperationException("INVALID_PROGRAM");
        // The engine file must exist, the spec must carry the one fixed hash, and the file bytes
        // on disk must hash to that value.
        if (!File.Exists(s.engine) || s.engineHash != "140c46d667d16b1491f6b830812e846c25aa2b18e68bd695023c69c393ad7081" || Hash(File.ReadAllBytes(s.engine)) != s.engineHash) throw new InvalidOperationException("ENGINE_HASH_MISMATCH");
        // The referenced engine config must hold exactly one outbound, whose server must be the
        // endpoint, on port 443 with TLS enabled and insecure mode not set.
        Dictionary<string, object> config = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(s.config));
        System.Collections.IList outs = (System.Collections.IList)config["outbounds"]; if (outs.Count != 1) throw new InvalidOperationException("INVALID_OUTBOUND");
        Dictionary<string, object> outbound = (Dictionary<string, object>)outs[0]; Dictionary<string, object> tls = (Dictionary<string, object>)outbound["tls"];
        if ((string)outbound["type"] != "vless" || (string)outbound["server"] != s.endpoint || Convert.ToInt32(outbound["server_port"]) != 443 || !(bool)tls["enabled"] || (tls.ContainsKey("insecure") && (bool)tls["insecure"])) throw new InvalidOperationException("INVALID_OUTBOUND");
        return s;
    }
    // Native FWP_CONDITION (40 bytes on x64). Match types/data are the local WFP SDK enum values.
    [StructLayout(LayoutKind.Sequential)] private struct Condition { public Guid field; public uint match; public Value value; }
    /// <summary>
    /// Length-plus-pointer pair used for the unused data field of filters and sublayers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public uint size; public IntPtr data; }
    [StructLayout(LayoutKind.Sequential)] private struct Action { public uint type; public Guid callout; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Display { [MarshalAs(UnmanagedType.LPWStr)] public string name, description; }
    /// <summary>
    /// 16-byte union so the filter context field keeps its native size and alignment; it is left
    /// zeroed here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16, Pack = 8)] private struct Context { [FieldOffset(0)] public ulong raw; [FieldOffset(0)] public Guid provider; }
    /// <summary>
    /// Managed mirror of the native filter record; Main requires it to marshal to exactly 200
    /// bytes, and Delete and Status read the same layout back from engine memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Filter {
        public Guid key; public Display display; public uint flags; public IntPtr provider; public Blob data;
        public Guid layer, sub; public Value weight; public uint count; public IntPtr conditions; public Action action;
        public Context context; public IntPtr reserved; public ulong id; public Value effective; }
    /// <summary>
    /// Extended startup info; cb holds the size of this struct, and list carries the attribute list
    /// that Launch builds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct StartInfo {
        public uint cb; public IntPtr reserved, desktop, title; public uint x, y, xSize, ySize, xCount, yCount, fill, flags;
        public ushort show, reserved2; public IntPtr bytes, inHandle, outHandle, errorHandle, list; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public IntPtr process, thread; public uint processId, threadId; }
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public ulong reads, writes, others, readBytes, writeBytes, otherBytes; }
    /// <summary>
    /// Job limit structures laid out for SetInformationJobObject; only the basic flags are set by
    /// Launch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct JobBasic { public long processTime, jobTime; public uint flags; public UIntPtr minWorking, maxWorking; public uint active;
        public UIntPtr affinity; public uint priority, scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct JobExtended { public JobBasic basic; public IoCounters io;
        public UIntPtr processMemory, jobMemory, peakProcess, peakJob; }
    /// <summary>
    /// Capability block handed to UpdateProcThreadAttribute: the package SID plus a pointer to an
    /// array of SidAttributes entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SecurityCaps { public IntPtr sid, capabilities; public uint count, reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct SidAttributes { public IntPtr sid; public uint attributes; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Sublayer { public Guid key; public Display display; public uint flags;
        public IntPtr provider; public Blob data; public ushort weight; }
    /// <summary>
    /// 16-byte tagged value with the type at offset 0 and a shared 32-bit or pointer payload at
    /// offset 8, so Condition comes to 40 bytes on x64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16, Pack = 8)] private struct Value { [FieldOffset(0)] public uint type; [FieldOffset(8)] public uint u32; [FieldOffset(8)] public IntPtr pointer; }
    [StructLayout(LayoutKind.Sequential)] private struct Range { public Value low, high; }
    /// <summary>
    /// Owns unmanaged buffers that conditions and filters point into; it must stay alive until
    /// every FwpmFilterAdd0 call that uses them has returned.
    /// </summary>
    private sealed class Arena : IDisposable {
        private List<IntPtr> pointers = new List<IntPtr>();
        public IntPtr Bytes(byte[] b) { IntPtr p = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p, b.Length); pointers.Add(p); return p; }
        public IntPtr Struct(object o) { IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(o)); Marshal.StructureToPtr(o, p, false); pointers.Add(p); return p; }
        /// <summary>
        /// Frees every buffer at once; the pointers are not cleared, so one Arena should be
        /// disposed only once.
        /// </summary>
        public void Dispose() { foreach (IntPtr p in pointers) Marshal.FreeHGlobal(p); }
    }
    /// <summary>
    /// Inclusive range of 32-bit values, used both for IPv4 addresses and for port numbers.
    /// </summary>
    private struct Span { public uint low, high; public Span(uint l, uint h) { low = l; high = h; } }
    /// <summary>
    /// Builds a condition whose value is a pointer; the pointed-to memory belongs to an Arena or to
    /// a native buffer that the caller frees later.
    /// </summary>
    private static Condition Pointer(Guid field, uint match, uint type, IntPtr p) { return new Condition { field = field, match = match, value = new Value { type = type, pointer = p } }; }
    /// <summary>
    /// Stores address and mask as little-endian bytes back to back; with mask 0xff000000 and
    /// address 0x7f000000 this describes 127/8.
    /// </summary>
    private static Condition V4(Arena a, uint address, uint mask, uint match = 9) { return Pointer(Remote, match, 0x100, a.Bytes(Join(BitConverter.GetBytes(address), BitConverter.GetBytes(mask)))); }
    private static byte[] Join(byte[] a, byte[] b) { byte[] r = new byte[a.Length + b.Length]; Buffer.BlockCopy(a, 0, r, 0, a.Length); Buffer.BlockCopy(b, 0, r, a.Length, b.Length); return r; }
    /// <summary>
    /// 17-byte IPv6 value used as the counterpart of the 127/8 IPv4 condition wherever loopback is
    /// matched or excluded.
    /// </summary>
    private static Condition V6(Arena a, uint match = 9) {
        byte[] mask = new byte[17]; mask[15] = 1; mask[16] = 0x80;
        return Pointer(Remote, match, 0x101, a.Bytes(mask));
    }
    /// <summary>
    /// Range condition over field for span.low..span.high, with the element type chosen by the
    /// caller: 2 for ports, 3 for IPv4 addresses.
    /// </summary>
    private static Condition Between(Arena a, Guid field, uint type, Span span) { return Pointer(field, 5, 0x102, a.Struct(new Range { low = new Value { type = type, u32 = span.low }, high = new Value { type = type, u32 = span.high } })); }
    /// <summary>
    /// Returns the gaps between the allowed spans up to maximum. It sorts the caller's list in
    /// place and tolerates overlapping spans. The cursor is a ulong so a span ending at
    /// uint.MaxValue cannot wrap to 0.
    /// </summary>
    private static List<Span> Complement(List<Span> allowed, uint maximum) {
        allowed.Sort((a, b) => a.low.CompareTo(b.low)); List<Span> result = new List<Span>(); ulong cursor = 0;
        foreach (Span span in allowed) { if (cursor < span.low) result.Add(new Span((uint)cursor, span.low - 1)); cursor = Math.Max(cursor, span.high + 1UL); }
        if (cursor <= maximum) result.Add(new Span((uint)cursor, maximum));
        return result;
    }
    /// <summary>
    /// IPv4 ranges to block: everything except 127/8 when loopback is set, and except the single
    /// endpoint address when one is given; with neither, the one span 0..uint.MaxValue comes back.
    /// </summary>
    private static List<Span> BlockedAddresses(string endpoint, bool loopback = true) {
        List<Span> allowed = new List<Span>(); if (loopback) allowed.Add(new Span(0x7f000000, 0x7fffffff));
        if (endpoint != null) allowed.Add(new Span(Ip4(endpoint), Ip4(endpoint)));
        return Complement(allowed, uint.MaxValue);
    }
    /// <summary>
    /// Port ranges to block: for 52990 and 51789 this gives 0–51788, 51790–52989 and 52991–65535.
    /// </summary>
    private static List<Span> BlockedPorts(int[] ports) {
        List<Span> allowed = new List<Span>(); foreach (int port in ports) allowed.Add(new Span((uint)port, (uint)port));
        return Complement(allowed, 65535);
    }
    /// <summary>
    /// Adds one filter under the next derived key and records that key, so keys and n stay in step
    /// and match what Delete will later scan.
    /// </summary>
    private static void Rule(IntPtr e, Spec s, List<string> keys, ref int n, Guid layer, List<Condition> conditions, Arena a) {
        Guid key = FilterKey(s.owner, n++); Add(e, key, layer, conditions, a); keys.Add(key.ToString());
    }
    /// <summary>
    /// Adds one filter per blocked port span for each of the IPv4 127/8 and IPv6 loopback
    /// conditions. With match 0 these conditions select loopback traffic, unlike the default match
    /// used elsewhere.
    /// </summary>
    private static void LoopbackFence(IntPtr e, Spec s, List<string> keys, ref int n, Condition identity, Arena a) {
        // Loopback stays open only on the configured ports; every other loopback port is fenced.
        foreach (bool ipv6 in new[] { false, true }) foreach (Span span in BlockedPorts(s.loopbackPorts))
            Rule(e,s,keys,ref n, ipv6 ? Ale6 : Ale4, new List<Condition> { identity, ipv6 ? V6(a,0) : V4(a, 0x7f000000, 0xff000000, 0), Between(a,RemotePort,2,span) }, a);
    }
    /// <summary>
    /// Deterministic key: the first 16 bytes of SHA-256 over a fixed prefix, the normalized owner
    /// and the counter. Delete can rebuild every key without the state file.
    /// </summary>
    private static Guid FilterKey(string owner, int n) { using (SHA256 h=SHA256.Create()) { byte[]v=h.ComputeHash(Encoding.UTF8.GetBytes("antiban-wfp:v1:"+Owner(owner)+":"+n));byte[]g=new byte[16];Array.Copy(v,g,16);return new Guid(g);} }
    /// <summary>
    /// Copies the conditions into one contiguous block and adds a block filter in the shared
    /// sublayer, tagged with flag 1, which Status later requires.
    /// </summary>
    private static void Add(IntPtr e, Guid key, Guid layer, List<Condition> conditions, Arena a) {
        int size=Marshal.SizeOf(typeof(Condition)); byte[] bytes=new byte[size*conditions.Count]; IntPtr block=a.Bytes(bytes);
        for (int i=0;i<conditions.Count;i++) Marshal.StructureToPtr(conditions[i], IntPtr.Add(block,i*size), false);
        // The action type 0x1001 set here is the same value Status demands on every recorded
        // filter.
        Filter filter = new Filter { key = key, display = new Display { name = "AntiBan by SelroVik", description = "Persistent no-bypass block" },
            flags = 1, layer = layer, sub = Sub, weight = new Value { type = 1, u32 = 15 }, count = (uint)conditions.Count,
            conditions = block, action = new Action { type = 0x1001 } };
        // The SDDL gives SYSTEM and Administrators full access, gives Users a narrow access mask,
        // and protects the DACL from inheritance.
        RawSecurityDescriptor sd = new RawSecurityDescriptor("O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00020080;;;BU)");
        byte[] b = new byte[sd.BinaryLength]; sd.GetBinaryForm(b,0); ulong id;
        Check(FwpmFilterAdd0(e, ref filter, a.Bytes(b), out id));
    }
    /// <summary>
    /// Returns null when no state file exists; Status, Launch, StopEngine and Global each rely on
    /// that null to mean not installed.
    /// </summary>
    private static State Load(string owner) {
        string path=StatePath(owner); if (!File.Exists(path)) return null;
        return Json.Deserialize<State>(File.ReadAllText(path));
    }
    /// <summary>
    /// Deletes any filter whose key matches one of the first 2048 derived keys for this owner.
    /// Missing keys are skipped, and a key found in a different sublayer aborts the whole run.
    /// </summary>
    private static void Delete(IntPtr e, string owner) {
        for (int i=0;i<2048;i++) { Guid key=FilterKey(owner,i); IntPtr p; uint r=FwpmFilterGetByKey0(e,ref key,out p); if (r==NotFound) continue; Check(r); try { Filter f=(Filter)Marshal.PtrToStructure(p,typeof(Filter)); if(f.sub!=Sub) throw new InvalidOperationException("FOREIGN_FILTER"); } finally { FwpmFreeMemory0(ref p); } Check(FwpmFilterDeleteByKey0(e,ref key)); }
    }
    /// <summary>
    /// Locks the state folder down to SYSTEM and Administrators with full control and Users with
    /// read access. The file is written through a temp file, then swapped in with File.Replace or
    /// File.Move.
    /// </summary>
    private static void Save(State s) {
        Directory.CreateDirectory(StateDir); DirectorySecurity sec=new DirectorySecurity(); sec.SetAccessRuleProtection(true,false);
        foreach (WellKnownSidType sid in new[]{WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid})
            sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(StateDir,sec); string path=StatePath(s.owner);string temp=path+".tmp";File.WriteAllText(temp,Json.Serialize(s),Encoding.UTF8);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
    }
    // Resolves the LUID of the fixed-name TUN adapter, or ulong.MaxValue while it is absent.
    private static ulong TunLuid() { foreach(NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()){ if(n.Name!="BrinerelAntiBan")continue; IPv4InterfaceProperties i=n.GetIPProperties().GetIPv4Properties(); ulong l; if(i!=null&&ConvertInterfaceIndexToLuid((uint)i.Index,out l)==0)return l;} return ulong.MaxValue; }
    /// <summary>
    /// Rebuilds the whole fence for one spec in a single transaction and returns the state it
    /// saved; luid only matters in computer mode.
    /// </summary>
    private static State Apply(Spec s, ulong luid) {
        Admin(); IntPtr e=Open();
        try {
            Check(FwpmTransactionBegin0(e,0));
            // The sublayer is added at high weight on the first run; on later runs AlreadyExists
            // is accepted and the existing sublayer is reused.
            Sublayer sub=new Sublayer{key=Sub,display=new Display{name="BrinerelCode AntiBan"},flags=1,weight=0xffdc};uint result=FwpmSubLayerAdd0(e,ref sub,IntPtr.Zero);if(result!=AlreadyExists)Check(result);
            // Old filters for this owner are deleted inside the same transaction, so a failure
            // below rolls back to the previous fence rather than leaving none.
            Delete(e,s.owner); List<string> keys=new List<string>(); int n=0;
            using (Arena a=new Arena()) {
                // The package SID is freed right after the container rules are built, because only
                // these conditions point at it.
                IntPtr sid = PackageSid(s.owner, true); Condition identity;
                try {
                    // Container rules: block everything outside IPv4 127/8 and IPv6 loopback, then
                    // fence loopback down to the configured ports.
                    identity = Pointer(PackageId, 0, 13, sid);
                    foreach (bool v6 in new[] { false, true })
                        Rule(e,s,keys,ref n,v6?Ale6:Ale4,new List<Condition>{identity,v6?V6(a):V4(a,0x7f000000,0xff000000)},a);
                    LoopbackFence(e,s,keys,ref n,identity,a);
                } finally { FreeSid(sid); }
                // Per-program rules. The app ID blob from FwpmGetAppIdFromFileName0 backs every
                // condition for that program, and it is freed only after its filters are added.
                foreach (string program in s.programs) {
                    Check(FwpmGetAppIdFromFileName0(program,out IntPtr appData));
                    try {
                        // The program whose full path equals the engine path is treated as the
                        // engine; comparison ignores case.
                        bool policyEngine = string.Equals(Path.GetFullPath(program), Path.GetFullPath(s.engine), StringComparison.OrdinalIgnoreCase);
                        Condition appIdentity=Pointer(AppId,0,12,appData);
                        // The engine may reach only the endpoint on IPv4 and nothing on IPv6. Any
                        // other program may reach only 127/8 on IPv4 and loopback on IPv6, and
                        // then only on the configured ports.
                        foreach(Span span in BlockedAddresses(policyEngine ? s.endpoint : null, !policyEngine)) Rule(e,s,keys,ref n,Ale4,new List<Condition>{appIdentity,Between(a,Remote,3,span)},a);
                        Rule(e,s,keys,ref n,Ale6,policyEngine ? new List<Condition>{appIdentity} : new List<Condition>{appIdentity,V6(a)},a);
                        if (!policyEngine) LoopbackFence(e,s,keys,ref n,appIdentity,a);
                    } finally { FwpmFreeMemory0(ref appData); }
                }
                // Only the designated program may bind each configured loopback port.
                foreach (int p in s.loopbackPorts) {
                    // Port 52990 belongs to the engine, and every other configured port belongs to
                    // the first listed program.
                    string exec = p == 52990 ? s.engine : s.programs[0];
                    Check(FwpmGetAppIdFromFileName0(exec, out IntPtr appData)); try {
                        // One filter per bind layer, pairing the designated app ID (match 9) with
                        // an exact local port (match 0), so binding that port is reserved for that
                        // executable.
                        foreach(Guid layer in new[]{Bind4,Bind6}) Rule(e,s,keys,ref n,layer,new List<Condition>{Pointer(AppId,9,12,appData),
                            new Condition{field=LocalPort,match=0, value=new Value{type=2,u32=(uint)p}}},a);
                    } finally { FwpmFreeMemory0(ref appData); }
                }
                // Computer mode also fences whole interfaces at the packet layers, leaving IPv4
                // open only for loopback and the endpoint.
                if (s.mode=="computer") {
                    // The interface condition carries the LUID that the caller passes; Global
                    // first passes ulong.MaxValue and later the real tunnel LUID.
                    Condition iCond = Pointer(Interface, 9, 4, a.Bytes(BitConverter.GetBytes(luid)));
                    foreach (Span span in BlockedAddresses(s.endpoint)) Rule(e,s,keys,ref n,Packet4,new List<Condition>{iCond,Between(a,Remote,3,span)},a);
                    Rule(e,s,keys,ref n,Packet6,new List<Condition>{iCond,V6(a)},a);
                }
            }
            // Commit happens before the state file is written, so a failure to save leaves filters
            // in place that Delete can still find by derived key.
            Check(FwpmTransactionCommit0(e));
            // The fingerprint is the SHA-256 of the reserialized spec, so any change to a spec
            // field gives a different value in Status.
            State state = new State { owner=s.owner, mode=s.mode, endpoint=s.endpoint, filters=keys.ToArray(), programs=s.programs, loopbackPorts=s.loopbackPorts, fingerprint=Hash(Encoding.UTF8.GetBytes(Json.Serialize(s))), engineHash=s.engineHash };
            Save(state);
            return state;
        } catch { FwpmTransactionAbort0(e); throw; }
        finally { FwpmEngineClose0(e); }
    }
    /// <summary>
    /// Confirms the fence only if every recorded key still exists in the shared sublayer with the
    /// block action and flag 1; any mismatch returns installed but unconfirmed.
    /// </summary>
    private static object Status(string owner) {
        State s=Load(owner); if(s==null)return new { installed=false, confirmed=false };
        IntPtr e=Open();try{foreach(string key in s.filters){Guid k=new Guid(key);IntPtr p;uint r=FwpmFilterGetByKey0(e,ref k,out p);if(r!=0)return new{installed=true,confirmed=false};try{Filter f=(Filter)Marshal.PtrToStructure(p,typeof(Filter));if(f.sub!=Sub||f.action.type!=0x1001||(f.flags&1)!=1)return new{installed=true,confirmed=false};}finally{FwpmFreeMemory0(ref p);}}
            int engineAlive = 0;
            // The engine counts as alive only if the recorded PID is still running and its start
            // time matches to the tick, which rules out a reused PID.
            if (s.enginePid > 0) { try { Process p=Process.GetProcessById(s.enginePid); if(!p.HasExited && p.StartTime.ToUniversalTime().Ticks==s.engineStarted) engineAlive=s.enginePid; } catch(ArgumentException){} }
            return new{installed=true,confirmed=true,mode=s.mode,endpoint=s.endpoint,programs=s.programs,loopbackPorts=s.loopbackPorts,enginePid=engineAlive,fingerprint=s.fingerprint}; }
        finally { FwpmEngineClose0(e); }
    }
    /// <summary>
    /// Terminates every process whose token reports this owner's package SID. Processes that cannot
    /// be opened or queried are skipped, and a matching process that does not stop within 5 s
    /// throws.
    /// </summary>
    private static void StopContainer(string owner) {
        IntPtr sid = PackageSid(owner, false);
        try {
            foreach (Process pr in Process.GetProcesses()) {
                // One handle both reads the token and allows termination and waiting; the access
                // mask is fixed.
                IntPtr process = OpenProcess(0x00101001, false, (uint)pr.Id);
                if (process == IntPtr.Zero) continue;
                try {
                    IntPtr token; if (!OpenProcessToken(process, 8, out token)) continue;
                    try {
                        // The first call only asks for the buffer size; a zero length means the
                        // token has nothing to compare.
                        uint length; GetTokenInformation(token, 31, IntPtr.Zero, 0, out length);
                        if (length == 0) continue; IntPtr buffer = Marshal.AllocHGlobal((int)length);
                        try { if (!GetTokenInformation(token, 31, buffer, length, out length)) continue;
                            // The SID pointer sits at the start of the returned buffer; a null
                            // pointer marks a process outside any container.
                            IntPtr processSid = Marshal.ReadIntPtr(buffer);
                            if (processSid != IntPtr.Zero && EqualSid(sid, processSid)) {
                                if (!TerminateProcess(process, 1) || WaitForSingleObject(process,5000)!=0) throw new InvalidOperationException("PROTECTED_PROCESS_NOT_STOPPED");
                            }
                        } finally { Marshal.FreeHGlobal(buffer); }
                    } finally { CloseHandle(token); }
                } finally { CloseHandle(process); pr.Dispose(); }
            }
        } finally { FreeSid(sid); }
    }
    /// <summary>
    /// Kills the recorded engine only if its PID, start tick and image hash all match the state;
    /// ArgumentException from a process that no longer exists is ignored.
    /// </summary>
    private static void StopEngine(State state) {
        if (state == null || state.enginePid <= 0) return;
        // Also verify the recorded image hash to avoid terminating a reused numeric PID.
        try { Process p=Process.GetProcessById(state.enginePid); if(p.StartTime.ToUniversalTime().Ticks==state.engineStarted && Hash(File.ReadAllBytes(p.MainModule.FileName))==state.engineHash) {
            p.Kill(); if(!p.WaitForExit(5000)) throw new InvalidOperationException("ENGINE_NOT_STOPPED");
        } } catch(ArgumentException){}
    }
    /// <summary>
    /// Stops the container processes and the engine before the filters go, then deletes the
    /// filters, the state file and the loopback exemption in that order.
    /// </summary>
    private static void Remove(string owner) {
        Admin(); State state=Load(owner); StopContainer(owner); StopEngine(state);
        IntPtr e=Open();try{Check(FwpmTransactionBegin0(e,0));Delete(e,owner);Check(FwpmTransactionCommit0(e));
        string path=StatePath(owner);if(File.Exists(path))File.Delete(path);
        // The exemption tool's exit code is not checked here, unlike in the apply path.
        Process p=Process.Start(new ProcessStartInfo("CheckNetIsolation.exe","LoopbackExempt -d -n="+PackageName(owner)){UseShellExecute=false,CreateNoWindow=true});p.WaitForExit();}
        catch{FwpmTransactionAbort0(e);throw;}finally{FwpmEngineClose0(e);}
    }
    /// <summary>
    /// Runs computer mode end to end and blocks until the engine process exits; the filters are
    /// left installed afterwards.
    /// </summary>
    private static void Global(Spec s) {
        // Start the zero-configuration endpoint fence first, open only that endpoint for the engine, then verify the TUN.
        Apply(s,ulong.MaxValue);
        // Runtime validation must target the same fail-closed outbound as the WFP predicate.
        Dictionary<string,object> config = Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(s.config)); System.Collections.IList outs=(System.Collections.IList)config["outbounds"];
        if(outs.Count!=1)throw new InvalidOperationException("INVALID_OUTBOUND");
        Dictionary<string,object>outbound=(Dictionary<string,object>)outs[0];if((string)outbound["type"]!="vless"||(string)outbound["server"]!=s.endpoint)throw new InvalidOperationException("INVALID_OUTBOUND");
        Process p=Process.Start(new ProcessStartInfo(s.engine,"run -c \"" + s.config.Replace("\"","") +"\"") { UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(s.engine)});
        // Polls every 100 ms for up to 100 tries, about 10 s, and stops early if the engine exits
        // or the tunnel adapter shows up.
        ulong luid=ulong.MaxValue;for(int i=0;i<100;i++){System.Threading.Thread.Sleep(100);if(p.HasExited)break;luid=TunLuid();if(luid!=ulong.MaxValue)break;}
        // Without a tunnel LUID, the first-pass fence from the Apply call above stays installed
        // and the engine is killed.
        if(luid==ulong.MaxValue){if(!p.HasExited)p.Kill();throw new InvalidOperationException("TUN_NOT_READY");}
        // The second Apply deletes and re-adds every filter for this owner, now bound to the real
        // tunnel interface.
        State state=Apply(s,luid);
        // The PID and start tick are saved so that Status and StopEngine can recognize this exact
        // engine instance.
        state.enginePid=p.Id;state.engineStarted=p.StartTime.ToUniversalTime().Ticks;Save(state);p.WaitForExit();
        // The PID is cleared only if the state still names this process, so a newer apply that
        // recorded another engine is left alone.
        State current=Load(s.owner);if(current!=null&&current.enginePid==p.Id){current.enginePid=0;Save(current);}
    }
    /// <summary>
    /// Quotes one argument for a Windows command line. Backslashes are doubled only before a quote
    /// or the closing quote, so "a b\" becomes "a b\\" and x"y becomes "x\"y".
    /// </summary>
    private static string Quote(string text) {
        // Arguments without space, tab or quote pass through unchanged; an empty string still
        // becomes "".
        if (text.IndexOfAny(new[]{' ', '\t', '"'}) < 0 && text.Length>0) return text;
        StringBuilder sb=new StringBuilder("\""); int slashes=0;
        foreach(char c in text){ if(c=='\\'){slashes++;continue;} if(c=='"'){sb.Append('\\',slashes*2+1);sb.Append(c);}
            else { sb.Append('\\',slashes);sb.Append(c);} slashes=0; }
        sb.Append('\\',slashes*2);sb.Append('"');return sb.ToString();
    }
    /// <summary>
    /// Adds an allow rule for the package SID on a folder (inherited) or a file, granting modify or
    /// read-and-execute; a path that does not exist is ignored.
    /// </summary>
    private static void Grant(string path, SecurityIdentifier sid, bool write) {
        try {
            if(Directory.Exists(path)) {
                DirectorySecurity security=Directory.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(sid,write?FileSystemRights.Modify:FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                Directory.SetAccessControl(path,security);
            }
            else if(File.Exists(path)) {
                FileSecurity security=File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(sid,write?FileSystemRights.Modify:FileSystemRights.ReadAndExecute,AccessControlType.Allow));
                File.SetAccessControl(path,security);
            }
        } catch(UnauthorizedAccessException) { if(write) throw; }
    }
    /// <summary>
    /// Runs an executable inside the owner's container under a job object and returns its exit
    /// code. Args are mode, owner, executable, then either the arguments to quote or, for
    /// launch-raw, one preformatted string.
    /// </summary>
    private static int Launch(string[] args) {
        if(args.Length<3)throw new InvalidOperationException("INVALID_LAUNCH");
        string owner=args[1];State state=Load(owner);if(state==null)throw new InvalidOperationException("GUARD_MISSING");
        // Status returns an anonymous object, so it is round-tripped through JSON to read the
        // confirmed flag.
        Dictionary<string,object>status=Json.Deserialize<Dictionary<string,object>>(Json.Serialize(Status(owner)));
        if(!(bool)status["confirmed"])throw new InvalidOperationException("GUARD_UNCONFIRMED");
        string executable=Path.GetFullPath(args[2]);if(!File.Exists(executable))throw new InvalidOperationException("EXECUTABLE_MISSING");
        // The working directory gets write access for the container, so a drive root or the user
        // profile folder is refused as too broad.
        IntPtr sid=PackageSid(owner,true);SecurityIdentifier packageSid=new SecurityIdentifier(sid);string cwd=Path.GetFullPath(Environment.CurrentDirectory).TrimEnd('\\');
        if(String.Equals(cwd,Path.GetPathRoot(cwd).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)||String.Equals(cwd,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("CHOOSE_PROJECT_DIRECTORY");
        // Write access goes to the working directory; the executable's folder only gets read
        // access, and a denied read grant is ignored.
        Grant(cwd,packageSid,true);Grant(Path.GetDirectoryName(executable),packageSid,false);
        // Extra writable roots come from the environment variable as a JSON string array; each
        // root passes the same drive-root and profile checks.
        string configured=Environment.GetEnvironmentVariable("BRINEREL_ANTIBAN_ROOTS");if(!String.IsNullOrEmpty(configured))foreach(string root in Json.Deserialize<string[]>(configured)){string full=Path.GetFullPath(root).TrimEnd('\\');if(String.Equals(full,Path.GetPathRoot(full).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)||String.Equals(full,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("UNSAFE_ROOT");Grant(full,packageSid,true);}
        List<IntPtr> allocations=new List<IntPtr>();IntPtr list=IntPtr.Zero,job=IntPtr.Zero;
        try {
            List<SidAttributes> capabilities=new List<SidAttributes>();
            // Two fixed capability SIDs are passed with attribute value 4; their buffers go into
            // allocations and are freed in the outer finally.
            foreach(string capability in new[]{"S-1-15-3-1","S-1-15-3-3"}) {
                SecurityIdentifier id=new SecurityIdentifier(capability);byte[] bytes=new byte[id.BinaryLength];id.GetBinaryForm(bytes,0);
                IntPtr ptr=Marshal.AllocHGlobal(bytes.Length);Marshal.Copy(bytes,0,ptr,bytes.Length);allocations.Add(ptr);
                capabilities.Add(new SidAttributes{ sid=ptr, attributes=4 });
            }
            // Native array of SidAttributes entries that SecurityCaps points to; it must outlive
            // CreateProcessW.
            IntPtr capPtr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SidAttributes))*capabilities.Count);allocations.Add(capPtr);
            for(int i=0;i<capabilities.Count;i++)Marshal.StructureToPtr(capabilities[i],IntPtr.Add(capPtr,Marshal.SizeOf(typeof(SidAttributes))*i),false);
            SecurityCaps caps=new SecurityCaps{ sid=sid, capabilities=capPtr, count=(uint)capabilities.Count };
            IntPtr capsPtr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecurityCaps)));allocations.Add(capsPtr);Marshal.StructureToPtr(caps,capsPtr,false);
            // The first call only reports the size needed for a one-attribute list; the second
            // call initializes it.
            IntPtr size=IntPtr.Zero;InitializeProcThreadAttributeList(IntPtr.Zero,1,0,ref size);list=Marshal.AllocHGlobal(size);
            if(!InitializeProcThreadAttributeList(list,1,0,ref size)||!UpdateProcThreadAttribute(list,0,new IntPtr(0x20009),capsPtr,new IntPtr(Marshal.SizeOf(typeof(SecurityCaps))),IntPtr.Zero,IntPtr.Zero))throw new InvalidOperationException("CONTAINER_SETUP_FAILED");
            // Flag 0x100 passes this console's standard handles to the child through the inherited
            // handle table.
            StartInfo info=new StartInfo{cb=(uint)Marshal.SizeOf(typeof(StartInfo)),flags=0x100,inHandle=GetStdHandle(-10),outHandle=GetStdHandle(-11),errorHandle=GetStdHandle(-12),list=list};
            // For launch-raw, exactly one extra argument is appended as it stands; otherwise every
            // extra argument is quoted with Quote.
            StringBuilder command=new StringBuilder(Quote(executable));if(args[0]=="launch-raw"){if(args.Length!=4)throw new InvalidOperationException("INVALID_LAUNCH");command.Append(' ').Append(args[3]);}else for(int i=3;i<args.Length;i++)command.Append(' ').Append(Quote(args[i]));
            // Only the basic limit flags are set on the extended job info; the handle is checked
            // for zero together with the set call below.
            job=CreateJobObject(IntPtr.Zero,null);JobExtended jobInfo=new JobExtended{basic=new JobBasic{flags=0x2000}};
            IntPtr jobPtr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(JobExtended)));allocations.Add(jobPtr);Marshal.StructureToPtr(jobInfo,jobPtr,false);
            if(job==IntPtr.Zero || !SetInformationJobObject(job,9,jobPtr,(uint)Marshal.SizeOf(typeof(JobExtended))))throw new InvalidOperationException("JOB_SETUP_FAILED");
            ProcessInfo process;
            // Start suspended, fence into the job and resume before waiting on its console.
            if(!CreateProcessW(executable,command,IntPtr.Zero,IntPtr.Zero,true,0x80404,IntPtr.Zero,Environment.CurrentDirectory,ref info,out process))
                throw new InvalidOperationException("CONTAINER_LAUNCH_" + Marshal.GetLastWin32Error());
            try {
                // If the job cannot be assigned, the suspended child is terminated before it ever
                // runs.
                if(!AssignProcessToJobObject(job,process.process))
                { TerminateProcess(process.process,1); throw new InvalidOperationException("PROCESS_FENCE_FAILED"); }
                // Waits with no timeout; the exit code is cast to int, so codes above int.MaxValue
                // come back negative.
                ResumeThread(process.thread);WaitForSingleObject(process.process,uint.MaxValue);uint code;GetExitCodeProcess(process.process,out code);return (int)code;
            } finally { CloseHandle(process.thread);CloseHandle(process.process); }
        } finally { if(job!=IntPtr.Zero)CloseHandle(job);if(list!=IntPtr.Zero){DeleteProcThreadAttributeList(list);Marshal.FreeHGlobal(list);}foreach(IntPtr ptr in allocations)Marshal.FreeHGlobal(ptr);FreeSid(sid); }
    }
    /// <summary>
    /// Writes results as JSON on stdout and returns 0. Every failure is written as a JSON error on
    /// stderr with exit code 1, and access-denied errors map to ACCESS_DENIED.
    /// </summary>
    static int Main(string[] args) {
        try {
            // The struct layouts above assume 8-byte pointers.
            if(IntPtr.Size!=8)throw new InvalidOperationException("X64_REQUIRED");
            // These sizes check the managed structs against the native layout before any engine
            // call is made.
            if(Marshal.SizeOf(typeof(Filter))!=200||Marshal.SizeOf(typeof(Condition))!=40)throw new InvalidOperationException("WFP_ABI_MISMATCH");
            // Offline self-test of the span logic; it needs no elevation and touches no engine.
            if(args.Length==1 && args[0]=="selftest") {
                List<Span> blocked=BlockedAddresses("8.8.8.8", false);
                foreach(uint address in new[]{Ip4("8.8.8.8"),Ip4("8.8.8.9"),Ip4("127.0.0.1")}) if(blocked.Exists(s=>address>=s.low&&address<=s.high)==(address==Ip4("8.8.8.8")))throw new InvalidOperationException("IP_POLICY_FAILED");
                // Port 52990 must stay open and 9050 must be blocked when 52990 and 51789 are
                // allowed.
                List<Span> ports=BlockedPorts(new[]{52990,51789});if(ports.Exists(s=>52990>=s.low&&52990<=s.high)||!ports.Exists(s=>9050>=s.low&&9050<=s.high))throw new InvalidOperationException("PORT_POLICY_FAILED");
                Console.WriteLine(Json.Serialize(new{ok=true,filter=Marshal.SizeOf(typeof(Filter)),condition=Marshal.SizeOf(typeof(Condition)),range=Marshal.SizeOf(typeof(Range)),controlledApply=true,reversibleRemove=true}));return 0;
            }
            // Launch commands take a variable argument count, so they are dispatched before the
            // two-argument check.
            if(args.Length>0&&(args[0]=="launch"||args[0]=="launch-raw"))return Launch(args);
            if(args.Length!=2)throw new InvalidOperationException("INVALID_COMMAND");
            if(args[0]=="status") Console.WriteLine(Json.Serialize(Status(args[1])));
            else if(args[0]=="remove") { Remove(args[1]); Console.WriteLine("{\"removed\":true}"); }
            else if(args[0]=="validate") { Spec s=Validate(args[1]); Console.WriteLine(Json.Serialize(new{ok=true,s.mode,programs=s.programs.Length})); }
            else if(args[0]=="apply") {
                // Running container processes and any recorded engine are stopped before the fence
                // is rebuilt.
                Spec s=Validate(args[1]);Admin();StopContainer(s.owner);StopEngine(Load(s.owner));
                // Make sure the container profile exists, then exempt it from the loopback restriction.
                FreeSid(PackageSid(s.owner,true));
                // The loopback exemption needs the profile created just above; a nonzero exit code
                // aborts before any filter changes.
                Process loop=Process.Start(new ProcessStartInfo("CheckNetIsolation.exe","LoopbackExempt -a -n="+PackageName(s.owner)){UseShellExecute=false,CreateNoWindow=true});loop.WaitForExit();
                if(loop.ExitCode!=0)throw new InvalidOperationException("LOOPBACK_EXEMPTION_FAILED");
                // Computer mode does not return until the engine exits; application mode applies
                // once, with an unused LUID of 0, and prints the resulting status.
                if(s.mode=="computer") Global(s); else { Apply(s,0); Console.WriteLine(Json.Serialize(Status(s.owner))); }
            } else throw new InvalidOperationException("INVALID_COMMAND");
            // Only reached after a command finished without throwing.
            return 0;
        } catch(Exception e) { Console.Error.WriteLine(Json.Serialize(new{error=(e is UnauthorizedAccessException)?"ACCESS_DENIED":e.Message})); return 1; }
    }
}
