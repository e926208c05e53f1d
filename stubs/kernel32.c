/* Stand-in for the Windows kernel32 calls that Native declares, on Linux.
 * Pipes are file descriptors; a pseudo console is a pty with two threads that relay, as conhost
 * does, between the caller's pipes and the pty master; process handles wrap a pid. Built as
 * bin/libkernel32.so and bin/libkernel32.dll.so, the names .NET probes for "kernel32" and
 * "kernel32.dll". Windows itself is not rebuilt: only what PtyHost calls, with its signatures. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/ioctl.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef struct { short X, Y; } COORD;
typedef struct {
  int cb;
  uint16_t *lpReserved, *lpDesktop, *lpTitle;
  int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
  short wShowWindow, cbReserved2;
  void *lpReserved2, *hStdInput, *hStdOutput, *hStdError;
  void **lpAttributeList;   /* only with EXTENDED_STARTUPINFO_PRESENT: {attribute, value} */
} STARTUPINFOEXW;
typedef struct { void *hProcess, *hThread; int dwProcessId, dwThreadId; } PROCESS_INFORMATION;

#define EXTENDED_STARTUPINFO_PRESENT 0x00080000u
#define CREATE_UNICODE_ENVIRONMENT 0x00000400u
#define PSEUDOCONSOLE_ATTRIBUTE 0x00020016

/* A pseudo console: the pty, the caller's pipe ends, and an event that stops both relays. */
typedef struct { int master, slave, in, out, stop; pthread_t to_pty, from_pty; } Console;
/* A process handle. */
typedef struct { pid_t pid; int done, status, terminated; unsigned terminate_code; } Proc;

int SetConsoleCtrlHandler(void *handler, int add) { return 1; }

int CreatePipe(intptr_t *read_end, intptr_t *write_end, void *attrs, int size) {
  int fd[2];
  if (pipe2(fd, O_CLOEXEC) != 0) return 0;
  *read_end = fd[0]; *write_end = fd[1];
  return 1;
}

static int write_all(int fd, const char *b, ssize_t n, int stop) {
  while (n > 0) {
    ssize_t w = write(fd, b, n);
    if (w > 0) { b += w; n -= w; continue; }
    if (errno != EAGAIN && errno != EINTR) return 0;
    struct pollfd p[2] = { { fd, POLLOUT, 0 }, { stop, POLLIN, 0 } };
    if (poll(p, 2, -1) > 0 && (p[1].revents & POLLIN)) return 0;
  }
  return 1;
}

/* Caller's input pipe -> pty: ends at the pipe's end or on close. */
static void *relay_to_pty(void *arg) {
  Console *c = arg;
  char buf[4096];
  struct pollfd p[2] = { { c->in, POLLIN, 0 }, { c->stop, POLLIN, 0 } };
  for (;;) {
    if (poll(p, 2, -1) < 0) { if (errno == EINTR) continue; break; }
    if (p[1].revents & POLLIN) break;
    ssize_t n = read(c->in, buf, sizeof buf);
    if (n < 0 && errno == EINTR) continue;
    if (n <= 0 || !write_all(c->master, buf, n, c->stop)) break;
  }
  return NULL;
}

/* pty -> caller's output pipe: on close, passes on what the pty still holds, then ends the pipe. */
static void *relay_from_pty(void *arg) {
  Console *c = arg;
  char buf[65536];
  struct pollfd p[2] = { { c->master, POLLIN, 0 }, { c->stop, POLLIN, 0 } };
  for (;;) {
    if (poll(p, 2, -1) < 0) { if (errno == EINTR) continue; break; }
    ssize_t n = read(c->master, buf, sizeof buf);
    if (n > 0) { if (!write_all(c->out, buf, n, -1)) break; continue; }
    if (n < 0 && (errno == EAGAIN || errno == EINTR) && !(p[1].revents & POLLIN)) continue;
    break;
  }
  close(c->out);
  return NULL;
}

int CreatePseudoConsole(COORD size, intptr_t input, intptr_t output, unsigned flags, void **hpc) {
  struct winsize ws = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
  Console *c = calloc(1, sizeof *c);
  if (openpty(&c->master, &c->slave, NULL, NULL, &ws) != 0) { free(c); return (int)0x80004005; }
  fcntl(c->master, F_SETFD, FD_CLOEXEC);
  fcntl(c->slave, F_SETFD, FD_CLOEXEC);
  fcntl(c->master, F_SETFL, O_NONBLOCK);
  /* conhost keeps its own copies of the pipe ends; the caller may close its own. */
  c->in = fcntl((int)input, F_DUPFD_CLOEXEC, 3);
  c->out = fcntl((int)output, F_DUPFD_CLOEXEC, 3);
  c->stop = eventfd(0, EFD_CLOEXEC);
  pthread_create(&c->to_pty, NULL, relay_to_pty, c);
  pthread_create(&c->from_pty, NULL, relay_from_pty, c);
  *hpc = c;
  return 0;
}

int ResizePseudoConsole(void *hpc, COORD size) {
  struct winsize ws = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
  return ioctl(((Console *)hpc)->master, TIOCSWINSZ, &ws) == 0 ? 0 : (int)0x80004005;
}

/* Stops the relays, ends the output pipe and hangs the terminal up. */
void ClosePseudoConsole(void *hpc) {
  Console *c = hpc;
  uint64_t one = 1;
  if (!c) return;
  if (write(c->stop, &one, sizeof one) < 0) return;
  pthread_join(c->to_pty, NULL);
  pthread_join(c->from_pty, NULL);
  close(c->master); close(c->slave); close(c->in); close(c->stop);
  free(c);
}

int InitializeProcThreadAttributeList(void **list, int count, int flags, size_t *size) {
  if (!list) { *size = 2 * sizeof(void *); errno = 122; return 0; }   /* ERROR_INSUFFICIENT_BUFFER */
  list[0] = list[1] = NULL;
  return 1;
}
int UpdateProcThreadAttribute(void **list, unsigned flags, intptr_t attr, void *value, size_t size, void *prev, void *ret) {
  list[0] = (void *)attr; list[1] = value;
  return 1;
}
void DeleteProcThreadAttributeList(void **list) {}

static char *utf8(const uint16_t *w, size_t n) {
  char *s = malloc(n * 3 + 1), *o = s;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = w[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
    if (c < 0x80) *o++ = c;
    else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
    else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
  }
  *o = 0;
  return s;
}
static size_t wlen(const uint16_t *w) { size_t n = 0; while (w[n]) n++; return n; }

/* Splits a command line by the rules Windows programs parse it with. */
static char **split_command_line(const char *s, int *argc) {
  char **argv = calloc(strlen(s) + 2, sizeof *argv);
  int n = 0;
  while (*s) {
    while (*s == ' ' || *s == '\t') s++;
    if (!*s) break;
    char *a = malloc(strlen(s) + 1), *o = a;
    int quoted = 0;
    if (n == 0) {   /* the program name: quotes group, backslashes are plain */
      if (*s == '"') { s++; while (*s && *s != '"') *o++ = *s++; if (*s) s++; }
      else while (*s && *s != ' ' && *s != '\t') *o++ = *s++;
    } else while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
      size_t bs = 0;
      while (s[bs] == '\\') bs++;
      if (s[bs] == '"') {
        for (size_t i = 0; i < bs / 2; i++) *o++ = '\\';
        s += bs;
        if (bs % 2) { *o++ = '"'; s++; }
        else if (quoted && s[1] == '"') { *o++ = '"'; s += 2; }
        else { quoted = !quoted; s++; }
      } else if (bs) { while (bs--) *o++ = *s++; }
      else *o++ = *s++;
    }
    *o = 0;
    argv[n++] = a;
  }
  *argc = n;
  return argv;
}

/* The program's file: a path as given, or the first executable match on PATH. */
static char *find_program(const char *name) {
  if (strchr(name, '/')) return access(name, F_OK) == 0 ? strdup(name) : NULL;   /* Windows needs no x bit */
  const char *path = getenv("PATH");
  if (!path || !*name) return NULL;
  size_t len = strlen(path) + strlen(name) + 2;
  char *buf = malloc(len);
  for (const char *p = path; ; p = strchr(p, ':') + 1) {
    const char *end = strchr(p, ':');
    int dl = end ? (int)(end - p) : (int)strlen(p);
    snprintf(buf, len, "%.*s/%s", dl ? dl : 1, dl ? p : ".", name);
    if (access(buf, X_OK) == 0) return buf;
    if (!end) break;
  }
  free(buf);
  return NULL;
}

/* The folder this library was loaded from, where the program's own build and its
 * *.runtimeconfig.json lie. */
static char *library_dir(void) {
  Dl_info info;
  if (!dladdr((void *)library_dir, &info) || !info.dli_fname) return strdup(".");
  char *dir = realpath(info.dli_fname, NULL), *slash = dir ? strrchr(dir, '/') : NULL;
  if (!slash) { free(dir); return strdup("."); }
  *slash = 0;
  return dir;
}

static int is_assembly(const char *file) {
  char mz[2] = { 0 };
  int fd = open(file, O_RDONLY | O_CLOEXEC);
  if (fd < 0) return 0;
  int ok = read(fd, mz, 2) == 2 && mz[0] == 'M' && mz[1] == 'Z';
  close(fd);
  return ok;
}

/* A .NET assembly runs as Windows would run it: under dotnet, with the runtime config and the
 * stand-in libraries of this build. */
static char *as_dotnet(char ***argv, int *argc, char *file, char ***envp) {
  char *dir = library_dir(), *config = NULL, *dotnet = find_program("dotnet");
  DIR *d = opendir(dir);
  struct dirent *e;
  while (d && (e = readdir(d)) && !config) {
    size_t n = strlen(e->d_name), k = strlen(".runtimeconfig.json");
    if (n > k && strcmp(e->d_name + n - k, ".runtimeconfig.json") == 0)
      asprintf(&config, "%s/%s", dir, e->d_name);
  }
  if (d) closedir(d);
  if (!config || !dotnet) { free(dir); free(config); free(dotnet); return file; }
  char **a = calloc(*argc + 5, sizeof *a);
  a[0] = dotnet; a[1] = "exec"; a[2] = "--runtimeconfig"; a[3] = config; a[4] = file;
  memcpy(a + 5, *argv + 1, (*argc - 1) * sizeof *a);
  *argv = a; *argc += 4;
  int n = 0, at = -1;
  while ((*envp)[n]) { if (strncmp((*envp)[n], "LD_LIBRARY_PATH=", 16) == 0) at = n; n++; }
  char **env = calloc(n + 2, sizeof *env), *lib;
  memcpy(env, *envp, n * sizeof *env);
  if (at >= 0) asprintf(&lib, "LD_LIBRARY_PATH=%s:%s", dir, (*envp)[at] + 16);
  else asprintf(&lib, "LD_LIBRARY_PATH=%s", dir);
  env[at >= 0 ? at : n] = lib;
  *envp = env;
  return dotnet;
}

/* In a child between fork and exec: default signals, then the program; on failure its errno goes
 * to the parent through report. */
static void run(int report, const char *cwd, const char *file, char **argv, char **envp) {
  struct sigaction dfl = { 0 };
  sigset_t none;
  dfl.sa_handler = SIG_DFL;
  for (int s = 1; s < 65; s++) sigaction(s, &dfl, NULL);
  sigemptyset(&none);
  sigprocmask(SIG_SETMASK, &none, NULL);
  /* No descriptor of this process (another terminal's pipes) passes to the child. */
  syscall(SYS_close_range, 3, ~0u, 4 /* CLOSE_RANGE_CLOEXEC */);
  if (cwd && chdir(cwd) != 0) { int e = errno; write(report, &e, sizeof e); _exit(127); }
  execve(file, argv, envp);
  int e = errno;
  write(report, &e, sizeof e);
  _exit(127);
}

int CreateProcessW(const uint16_t *app, uint16_t *cmd, void *pa, void *ta, int inherit, unsigned flags,
                   const uint16_t *env, const uint16_t *cwd16, STARTUPINFOEXW *si, PROCESS_INFORMATION *pi) {
  int argc;
  char *line = cmd ? utf8(cmd, wlen(cmd)) : utf8(app, wlen(app));
  char **argv = split_command_line(line, &argc);
  char *name = app ? utf8(app, wlen(app)) : argc ? argv[0] : "";
  char *file = find_program(name);
  if (!file) { errno = 2; return 0; }   /* ERROR_FILE_NOT_FOUND */
  char **envp = environ;
  if (env && (flags & CREATE_UNICODE_ENVIRONMENT)) {
    int n = 0;
    for (const uint16_t *p = env; *p; p += wlen(p) + 1) n++;
    envp = calloc(n + 1, sizeof *envp);
    n = 0;
    for (const uint16_t *p = env; *p; p += wlen(p) + 1) envp[n++] = utf8(p, wlen(p));
  }
  if (is_assembly(file)) file = as_dotnet(&argv, &argc, file, &envp);
  char *cwd = cwd16 ? utf8(cwd16, wlen(cwd16)) : NULL;
  Console *con = NULL;
  if ((flags & EXTENDED_STARTUPINFO_PRESENT) && si->lpAttributeList &&
      (intptr_t)si->lpAttributeList[0] == PSEUDOCONSOLE_ATTRIBUTE)
    con = si->lpAttributeList[1];

  int report[2], err = 0;
  pid_t pid;
  if (pipe2(report, O_CLOEXEC) != 0) return 0;
  pid = fork();
  if (pid == 0) {
    setsid();
    if (con) {   /* the child leads a session on the pty */
      ioctl(con->slave, TIOCSCTTY, 0);
      dup2(con->slave, 0); dup2(con->slave, 1); dup2(con->slave, 2);
    } else {     /* detached: no terminal, and a grandchild, so that no zombie is left */
      if (fork() != 0) _exit(0);
      int null = open("/dev/null", O_RDWR);
      dup2(null, 0); dup2(null, 1); dup2(null, 2);
      pid_t self = getpid();
      write(report[1], &self, sizeof self);
    }
    run(report[1], cwd, file, argv, envp);
  }
  close(report[1]);
  if (pid > 0 && !con) {
    waitpid(pid, NULL, 0);
    if (read(report[0], &pid, sizeof pid) != sizeof pid) pid = -1;
  }
  if (pid > 0 && read(report[0], &err, sizeof err) == sizeof err) {
    if (con) waitpid(pid, NULL, 0);
    pid = -1;
  }
  close(report[0]);
  if (pid < 0) { errno = err ? err : EAGAIN; return 0; }
  Proc *h = calloc(1, sizeof *h);
  h->pid = pid;
  pi->hProcess = h; pi->hThread = NULL;
  pi->dwProcessId = pi->dwThreadId = pid;
  return 1;
}

/* Waits for the process to end (PtyHost waits only with INFINITE). */
unsigned WaitForSingleObject(void *handle, unsigned ms) {
  Proc *h = handle;
  int status;
  while (!h->done) {
    if (waitpid(h->pid, &status, 0) == h->pid) { h->status = status; h->done = 1; }
    else if (errno != EINTR) return 0xFFFFFFFF;   /* WAIT_FAILED */
  }
  return 0;
}

int GetExitCodeProcess(void *handle, unsigned *code) {
  Proc *h = handle;
  int status;
  if (!h->done && waitpid(h->pid, &status, WNOHANG) == h->pid) { h->status = status; h->done = 1; }
  if (!h->done) *code = 259;   /* STILL_ACTIVE */
  else if (h->terminated) *code = h->terminate_code;
  else if (WIFEXITED(h->status)) *code = WEXITSTATUS(h->status);
  else *code = 128 + WTERMSIG(h->status);
  return 1;
}

int TerminateProcess(void *handle, unsigned code) {
  Proc *h = handle;
  if (!h || h->done) return 0;
  h->terminated = 1; h->terminate_code = code;
  return kill(h->pid, SIGKILL) == 0;
}

int CloseHandle(void *handle) {
  if (!handle) return 0;
  free(handle);
  return 1;
}
