/*
 * Runs console programs inside Windows pseudo consoles and supports the window and file lookups
 * around them. Start wires two anonymous pipes to a pseudo console and launches the child attached
 * to it. Run then starts a reader thread that passes output to PtyHost.Output, and a watcher
 * thread that waits for exit, closes handles and reports through PtyHost.Exited. Record keeps
 * output in a ring buffer that grows up to a cap, so Since can replay it from a byte position. Win
 * finds the UI's window, holds a single-instance mutex, reports geometry and flashes the taskbar;
 * Files looks up a file by name; Native declares the Win32 calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

// ConPTY session: direct pipe handles instead of Process redirection.
class Session {
  /// <summary>
  /// Cap on the replay ring, 2 MiB; once the ring reaches it, new output overwrites the oldest
  /// bytes.
  /// </summary>
  const int Keep = 2 * 1024 * 1024;
  /// <summary>
  /// First eight hex digits of a fresh GUID ("N" format has no hyphens), so each Session object
  /// gets its own value.
  /// </summary>
  public readonly string Gen = Guid.NewGuid().ToString("N").Substring(0, 8);
  public readonly object Lock = new object();
  public string Id;
  public int Pid;
  public Ui Owner;
  public int? ExitCode;
  /// <summary>
  /// Pseudo console and child process handles; the exit watcher sets hProcess to zero after closing
  /// it.
  /// </summary>
  IntPtr hPC, hProcess;
  // Taken by Kill and by the exit watcher's close, so hProcess is never used once closed.
  readonly object procLock = new object();
  FileStream input;
  FileStream output;
  /// <summary>
  /// 0 until ClosePC runs, then 1; set with Interlocked.Exchange and read by Resize.
  /// </summary>
  int closed;

  /// <summary>
  /// Starts at 16 KiB and doubles on demand up to Keep.
  /// </summary>
  byte[] ring = new byte[16 * 1024];
  /// <summary>
  /// Count of all bytes ever recorded; byte number k sits at ring[k % ring.Length] while k &gt;=
  /// total - ring.Length.
  /// </summary>
  long total;

  public static Session Start(string id, short cols, short rows, string cmdline, string cwd, string envOverrides) {
    var s = new Session { Id = id };
    SafeFileHandle inRead, inWrite;
    // The console reads the input pipe's read end and writes the output pipe's write end; this
    // process keeps inWrite and outRead.
    if (!Native.CreatePipe(out inRead, out inWrite, IntPtr.Zero, 0))
      throw new Exception("CreatePipe failed");
    SafeFileHandle outRead, outWrite;
    if (!Native.CreatePipe(out outRead, out outWrite, IntPtr.Zero, 0))
      throw new Exception("CreatePipe failed");
    // A nonzero HRESULT is failure.
    int hr = Native.CreatePseudoConsole(new Native.COORD { X = cols, Y = rows }, inRead, outWrite, 0, out s.hPC);
    if (hr != 0) throw new Exception("CreatePseudoConsole failed: 0x" + hr.ToString("X"));

    Native.STARTUPINFOEX si = default(Native.STARTUPINFOEX);
    si.StartupInfo.cb = Marshal.SizeOf(typeof(Native.STARTUPINFOEX));
    si.StartupInfo.dwFlags = Native.STARTF_USESTDHANDLES;
    IntPtr attrSize = IntPtr.Zero;
    // Called with a null list only to learn the required size, so its false result is expected and
    // ignored.
    Native.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attrSize);
    si.lpAttributeList = Marshal.AllocHGlobal(attrSize);
    IntPtr envBlock = IntPtr.Zero;
    try {
      if (!Native.InitializeProcThreadAttributeList(si.lpAttributeList, 1, 0, ref attrSize))
        throw new Exception("InitializeProcThreadAttributeList failed");
      // Stores the pseudo console handle as the attribute value; its size is one pointer.
      if (!Native.UpdateProcThreadAttribute(si.lpAttributeList, 0, (IntPtr)Native.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, s.hPC, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
        throw new Exception("UpdateProcThreadAttribute failed");
      // BuildEnv returns a UTF-16 block, which is why CREATE_UNICODE_ENVIRONMENT is passed below.
      envBlock = Marshal.StringToHGlobalUni(BuildEnv(envOverrides));
      // The command line goes in a StringBuilder because CreateProcessW may write into that
      // buffer; inherit is false since the child gets its console from the attribute, not from
      // inherited handles.
      bool ok = Native.CreateProcessW(null, new StringBuilder(cmdline), IntPtr.Zero, IntPtr.Zero, false,
        Native.EXTENDED_STARTUPINFO_PRESENT | Native.CREATE_UNICODE_ENVIRONMENT, envBlock,
        string.IsNullOrEmpty(cwd) ? null : cwd, ref si, out var pi);
      if (!ok) {
        int err = Marshal.GetLastWin32Error();
        // On failure this process's pipe ends and the pseudo console are released here; the
        // finally block still releases the console's ends.
        Native.ClosePseudoConsole(s.hPC);
        inWrite.Dispose(); outRead.Dispose();
        throw new Exception("CreateProcess failed (" + err + "): " + cmdline);
      }
      s.hProcess = pi.hProcess;
      s.Pid = pi.dwProcessId;
      // Only the process handle is kept; the primary thread handle is not needed.
      Native.CloseHandle(pi.hThread);
    } finally {
      Native.DeleteProcThreadAttributeList(si.lpAttributeList);
      Marshal.FreeHGlobal(si.lpAttributeList);
      if (envBlock != IntPtr.Zero) Marshal.FreeHGlobal(envBlock);
      // conhost holds its own copies of its pipe ends, so ours can be released.
      inRead.Dispose(); outWrite.Dispose();
    }
    // A buffer size of 1 keeps FileStream from holding bytes back, so keystrokes and output pass
    // through at once.
    s.input = new FileStream(inWrite, FileAccess.Write, 1, false);
    s.output = new FileStream(outRead, FileAccess.Read, 1, false);
    return s;
  }

  /// <summary>
  /// Must follow Start, which sets hProcess and output; both threads are background threads.
  /// </summary>
  public void Run() {
    var reader = new Thread(ReadLoop) { IsBackground = true };
    reader.Start();
    new Thread(() => {
      // uint.MaxValue is INFINITE: this thread blocks until the child exits.
      Native.WaitForSingleObject(hProcess, uint.MaxValue);
      uint code;
      Native.GetExitCodeProcess(hProcess, out code);
      // Taken under procLock so Kill never passes a handle that is being closed; afterwards Kill
      // sees zero.
      lock (procLock) { Native.CloseHandle(hProcess); hProcess = IntPtr.Zero; }
      // Closing the pseudo console ends its output pipe, which makes the reader's Read return 0 or
      // throw.
      ClosePC();
      // Waits up to 2 s so output still in the pipe reaches PtyHost.Output before Exited is
      // reported.
      reader.Join(2000);
      // Exit codes of 0x80000000 and above turn negative in this cast.
      PtyHost.Exited(this, (int)code);
    }) { IsBackground = true }.Start();
  }

  // Async read callbacks burn the pool on blocking ConPTY reads and hang;
  // one dedicated reader thread works.
  void ReadLoop() {
    // One 64 KiB buffer is reused for every read; each call passes only its first n bytes.
    byte[] buf = new byte[64 * 1024];
    try {
      int n;
      while ((n = output.Read(buf, 0, buf.Length)) > 0) PtyHost.Output(this, buf, n);
    } catch (IOException) { } catch (ObjectDisposedException) { }
    output.Dispose();
  }

  public void Record(byte[] b, int n) {
    // While the ring is below Keep it has never wrapped, so its valid data is the first total
    // bytes. Example: ring 16384, total 16000, n 1000 gives size 32768 and a 16000-byte copy.
    if (ring.Length < Keep && total + n > ring.Length) {
      // Doubles until the data fits or Keep is reached; 16 KiB times 128 is exactly 2 MiB.
      int sz = ring.Length; while (sz < total + n && sz < Keep) sz *= 2;
      byte[] nb = new byte[Math.Min(sz, Keep)];
      Buffer.BlockCopy(ring, 0, nb, 0, (int)total);
      ring = nb;
    }
    int r = ring.Length;
    // Only reached when the ring can no longer grow: the last r bytes of the burst fill the ring,
    // then RotateTo moves them to their positions modulo r.
    if (n > r) { // one burst larger than the whole budget: keep the tail
      Buffer.BlockCopy(b, n - r, ring, 0, r);
      total += n;
      RotateTo(total);
      return;
    }
    // Wrapping write. Example: r 16, total 14, n 5 puts 2 bytes at 14..15 and 3 at 0..2, and total
    // becomes 19.
    int dst = (int)(total % r);
    int c = Math.Min(n, r - dst);
    Buffer.BlockCopy(b, 0, ring, dst, c);
    if (n > c) Buffer.BlockCopy(b, c, ring, 0, n - c);
    total += n;
  }
  // Rotate the ring so the oldest byte sits at end % length.
  void RotateTo(long end) {
    // Moves index i to (i + at) % r. Example: r 8, end 11, at 3: ring[0..4] go to 3..7 and
    // ring[5..7] to 0..2, so byte 3 + i lands at (3 + i) % 8.
    int r = ring.Length, at = (int)(end % r);
    if (at == 0) return;
    byte[] nb = new byte[r];
    Buffer.BlockCopy(ring, 0, nb, at, r - at);
    Buffer.BlockCopy(ring, r - at, nb, 0, at);
    ring = nb;
  }

  public byte[] Since(long seq, out long from) {
    // Oldest byte number still held; bytes below it were overwritten.
    long floor = Math.Max(0, total - ring.Length);
    // A position outside the window falls back to the oldest held byte. Example: ring 16, total
    // 40: floor 24; seq 10 gives from 24, seq 30 gives 30 and 10 bytes.
    from = (seq < floor || seq > total) ? floor : seq;
    // Never start mid-codepoint: skip UTF-8 continuation bytes.
    while (from < total && ((ring[from % ring.Length] & 0xC0) == 0x80)) from++;
    // n fits in int because it never exceeds the ring length.
    int n = (int)(total - from), r = ring.Length, o = (int)(from % r);
    var b = new byte[n];
    int a = Math.Min(n, r - o);
    Buffer.BlockCopy(ring, o, b, 0, a);
    if (n > a) Buffer.BlockCopy(ring, 0, b, a, n - a);
    return b;
  }

  public void Write(byte[] data) {
    // Once the child or its pipe is gone, writes fail and the input is dropped.
    try { input.Write(data, 0, data.Length); input.Flush(); }
    catch (IOException) { } catch (ObjectDisposedException) { }
  }
  public void Resize(short cols, short rows) {
    // Sizes of 1 or less are ignored, and hPC is not used after ClosePC has marked it closed.
    if (cols > 1 && rows > 1 && Volatile.Read(ref closed) == 0)
      Native.ResizePseudoConsole(hPC, new Native.COORD { X = cols, Y = rows });
  }
  public void Kill() {
    // TerminateProcess with a zero handle after the watcher has run just fails.
    lock (procLock) Native.TerminateProcess(hProcess, 1);
    // ClosePC runs on its own thread, so Kill returns without waiting for ClosePseudoConsole.
    new Thread(ClosePC) { IsBackground = true }.Start();
  }
  void ClosePC() {
    // Only the first caller proceeds, whether Kill or the exit watcher.
    if (Interlocked.Exchange(ref closed, 1) != 0) return;
    try { input.Dispose(); } catch {}
    Native.ClosePseudoConsole(hPC);
  }

  /// <summary>
  /// Overrides are newline-separated KEY=VALUE lines; an empty value removes the key, and lines
  /// without '=' or starting with it are skipped. Example: "FOO=1\nBAR=" sets FOO and removes BAR.
  /// </summary>
  static string BuildEnv(string overrides) {
    // Keys match case-insensitively, so an override replaces an inherited variable of any case;
    // sorted order carries into the block.
    var map = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (DictionaryEntry e in Environment.GetEnvironmentVariables()) map[(string)e.Key] = (string)e.Value;
    foreach (string kv in overrides.Split('\n')) {
      int eq = kv.IndexOf('=');
      if (eq <= 0) continue;
      string k = kv.Substring(0, eq), v = kv.Substring(eq + 1);
      if (v.Length == 0) map.Remove(k); else map[k] = v;
    }
    var sb = new StringBuilder();
    foreach (var kv in map) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\0');
    // Each pair ends in NUL; the extra NUL ends the block.
    return sb.Append('\0').ToString();
  }
}

// Window controls, from outside via the HWND.
static class Win {
  static IntPtr hwnd;
  /// <summary>
  /// Kept in a static field so the mutex stays referenced and owned for the life of the process.
  /// </summary>
  static Mutex instance;
  public static string Init(int uiPid, bool extra) {
    // Polls up to 40 times, 50 ms apart (about 2 s), until the UI's window appears.
    for (int t = 0; t < 40 && hwnd == IntPtr.Zero; t++) { hwnd = Find(uiPid); if (hwnd == IntPtr.Zero) Thread.Sleep(50); }
    // With extra set, the single-instance check is skipped; results are "ok", "nowindow" or
    // "busy".
    if (extra) {
      Style();
      return hwnd == IntPtr.Zero ? "nowindow" : "ok";
    }
    string pidFile = Path.Combine(Path.GetTempPath(), "AgentTerminals.instance");
    bool first;
    // Owned on creation; first is false when another process already created the mutex.
    instance = new Mutex(true, "Local\\AgentTerminals.Neutralino", out first);
    if (!first) {
      // a second instance must not open another window; raise the existing one and quit
      int prev;
      // The pid file holds the UI pid written by the first instance; ShowWindow 9 restores a
      // minimized window.
      if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile), out prev)) {
        IntPtr h = Find(prev);
        if (h != IntPtr.Zero) { if (Native.IsIconic(h)) Native.ShowWindow(h, 9); Native.SetForegroundWindow(h); }
      }
      return "busy";
    }
    File.WriteAllText(pidFile, uiPid.ToString());
    Style();
    return hwnd == IntPtr.Zero ? "nowindow" : "ok";
  }
  static void Style() {
    if (hwnd == IntPtr.Zero) return;
    // Add WS_MINIMIZEBOX | WS_SYSMENU.
    int style = Native.GetWindowLong(hwnd, -16);
    Native.SetWindowLong(hwnd, -16, style | 0x00020000 | 0x00080000);
  }
  /// <summary>
  /// Picks the largest visible window of the process that has no owner (GetWindow command 4).
  /// </summary>
  static IntPtr Find(int pid) {
    IntPtr best = IntPtr.Zero; long bestArea = 0;
    Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
      int p; Native.GetWindowThreadProcessId(h, out p);
      if (p != pid || !Native.IsWindowVisible(h) || Native.GetWindow(h, 4) != IntPtr.Zero) return true;
      Native.RECT r; Native.GetWindowRect(h, out r);
      // Computed as long so large rectangles cannot overflow int.
      long a = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
      if (a > bestArea) { bestArea = a; best = h; }
      return true;
    }, IntPtr.Zero);
    return best;
  }

  public static string State() {
    Native.RECT r = default(Native.RECT);
    // With no window, x, y, w and h are 0.
    if (hwnd != IntPtr.Zero) Native.GetWindowRect(hwnd, out r);
    Native.POINT pt; Native.GetCursorPos(out pt);
    var mon = new Native.MONITORINFO { cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO)) };
    // Monitor under the cursor; flag 2 takes the nearest monitor when the point is on none.
    Native.GetMonitorInfo(Native.MonitorFromPoint(pt, 2), ref mon);
    // System metric 23 reports swapped mouse buttons; key 2 (right) is then checked instead of 1
    // (left), so "down" is the primary button, and bit 0x8000 means held now.
    bool dn = (Native.GetAsyncKeyState(Native.GetSystemMetrics(23) != 0 ? 2 : 1) & 0x8000) != 0;
    return string.Format("{{\"x\":{0},\"y\":{1},\"w\":{2},\"h\":{3},\"cx\":{4},\"cy\":{5},\"down\":{6},\"mx\":{7},\"my\":{8},\"mw\":{9},\"mh\":{10},\"wx\":{11},\"wy\":{12},\"ww\":{13},\"wh\":{14}}}",
      r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, pt.X, pt.Y, dn ? "true" : "false",
      mon.rcMonitor.Left, mon.rcMonitor.Top, mon.rcMonitor.Right - mon.rcMonitor.Left, mon.rcMonitor.Bottom - mon.rcMonitor.Top,
      mon.rcWork.Left, mon.rcWork.Top, mon.rcWork.Right - mon.rcWork.Left, mon.rcWork.Bottom - mon.rcWork.Top);
  }
  public static void Set(int x, int y, int w, int h) {
    // 0x10 | 0x04 keeps activation and Z order unchanged while moving and sizing.
    if (hwnd != IntPtr.Zero) Native.SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, 0x10 | 0x04);
  }
  // FLASHW_TRAY|FLASHW_TIMERNOFG: flash the taskbar button until focused.
  public static void Flash() {
    if (hwnd == IntPtr.Zero || Native.GetForegroundWindow() == hwnd) return;
    var fi = new Native.FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(Native.FLASHWINFO)), hwnd = hwnd, dwFlags = 0x0e };
    Native.FlashWindowEx(ref fi);
  }
}

// File attach: find the named file in the natural places
// (Desktop, Downloads, any open Explorer window); a size + mtime (within 2 s) check confirms it is not a stale copy.
static class Files {
  /// <summary>
  /// Searches open Explorer folders, then both desktops, Downloads and extraDirs, returning the
  /// first match or "". A file needs an exact size and, when mtimeMs is positive, a write time
  /// within 2 s: 1000500 against 1002000 differs by 1500 and matches.
  /// </summary>
  public static string Find(string name, long size, long mtimeMs, bool isDir, string extraDirs) {
    var dirs = new List<string>();
    dirs.AddRange(ExplorerFolders());
    dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
    dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    dirs.AddRange(extraDirs.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    foreach (string d in dirs) {
      try {
        string p = Path.Combine(d, name);
        // A directory matches by name alone; size and time are not checked.
        if (isDir) { if (Directory.Exists(p)) return p; continue; }
        var fi = new FileInfo(p);
        if (!fi.Exists || fi.Length != size) continue;
        long m = (long)(fi.LastWriteTimeUtc - DateTime.UnixEpoch).TotalMilliseconds;
        if (mtimeMs <= 0 || Math.Abs(m - mtimeMs) < 2000) return p;
      } catch {}
    }
    return "";
  }
  // Shell.Application needs an STA thread.
  static List<string> ExplorerFolders() {
    var list = new List<string>();
    var t = new Thread(delegate() {
      try {
        // Late-bind: avoids adding an interop assembly just for this.
        Type shellType = Type.GetTypeFromProgID("Shell.Application");
        object shell = Activator.CreateInstance(shellType);
        object wins = Call(shell, "Windows", BindingFlags.InvokeMethod);
        int n = (int)Call(wins, "Count", BindingFlags.GetProperty);
        for (int i = 0; i < n; i++) {
          try {
            object w = Call(wins, "Item", BindingFlags.InvokeMethod, i);
            // Reads each window's Document.Folder.Self.Path; a window that is not a folder throws
            // and is skipped.
            object self = Call(Call(Call(w, "Document", BindingFlags.GetProperty), "Folder", BindingFlags.GetProperty), "Self", BindingFlags.GetProperty);
            string p = (string)Call(self, "Path", BindingFlags.GetProperty);
            // Locked because the caller copies the list under the same lock, possibly while this
            // thread still runs.
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) lock (list) list.Add(p);
          } catch {}
        }
      } catch {}
    });
    t.TrySetApartmentState(ApartmentState.STA);   // false off Windows, where there is no Shell.Application
    t.Start();
    // The wait for the Shell COM calls is capped at 3 s. The thread may still be adding, so the
    // caller gets a copy.
    t.Join(3000);
    lock (list) return new List<string>(list);
  }
  static object Call(object o, string name, BindingFlags kind, params object[] args) {
    // An empty argument list is passed as null.
    return o.GetType().InvokeMember(name, kind, null, o, args.Length == 0 ? null : args);
  }
}

// Win32.
static class Native {
  public const int STARTF_USESTDHANDLES = 0x100;
  public const uint DETACHED_PROCESS = 8;
  public const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
  public const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
  public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
  /// <summary>
  /// Attribute key under which UpdateProcThreadAttribute stores the pseudo console handle.
  /// </summary>
  public const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

  [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
  [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
  [DllImport("user32.dll")] public static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
  [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
  [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
  [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
  [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int i);
  [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int i, int v);
  [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
  [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
  [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(POINT p, uint flags);
  [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO mi);
  [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
  [DllImport("user32.dll")] public static extern int GetSystemMetrics(int i);
  [DllImport("user32.dll")] public static extern bool FlashWindowEx(ref FLASHWINFO fi);

  [DllImport("kernel32.dll")] public static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);

  /// <summary>
  /// Same CreateProcessW entry point, declared for the plain STARTUPINFO.
  /// </summary>
  [DllImport("kernel32", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool CreateProcessPlain(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
  [DllImport("kernel32", SetLastError = true)] public static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attrs, int size);
  [DllImport("kernel32")] public static extern int CreatePseudoConsole(COORD size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr hPC);
  [DllImport("kernel32")] public static extern int ResizePseudoConsole(IntPtr hPC, COORD size);
  [DllImport("kernel32")] public static extern void ClosePseudoConsole(IntPtr hPC);
  [DllImport("kernel32", SetLastError = true)] public static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
  [DllImport("kernel32", SetLastError = true)] public static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr retSize);
  [DllImport("kernel32")] public static extern void DeleteProcThreadAttributeList(IntPtr list);
  /// <summary>
  /// Takes STARTUPINFOEX; Start sets cb to its size and passes EXTENDED_STARTUPINFO_PRESENT so the
  /// attribute list is read.
  /// </summary>
  [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
  [DllImport("kernel32")] public static extern uint WaitForSingleObject(IntPtr h, uint ms);
  [DllImport("kernel32")] public static extern bool GetExitCodeProcess(IntPtr h, out uint code);
  [DllImport("kernel32")] public static extern bool TerminateProcess(IntPtr h, uint code);
  [DllImport("kernel32")] public static extern bool CloseHandle(IntPtr h);

  [StructLayout(LayoutKind.Sequential)] public struct COORD { public short X, Y; }
  public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
  [StructLayout(LayoutKind.Sequential)] public struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }
  [StructLayout(LayoutKind.Sequential)] public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
  [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
  [StructLayout(LayoutKind.Sequential)] public struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
  [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
  /// <summary>
  /// Unicode so the string fields marshal as wide strings, matching CreateProcessW.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct STARTUPINFO {
    public int cb;
    public string lpReserved, lpDesktop, lpTitle;
    public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    public short wShowWindow, cbReserved2;
    public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
  }
  /// <summary>
  /// The attribute list pointer follows the embedded STARTUPINFO, as the extended layout requires.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] public struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }
}
