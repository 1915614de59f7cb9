/*
 * Stand-in for the parts of kernel32 that the setup calls, and the fixes that Mono needs
 * to run it on the stand-in host (see README.md). Built as stubs/out/libwinhost.so and
 * given in LD_PRELOAD by stubs/winhost:
 * - CreateFile("\\.\COMn") opens the port COMn as SerialPort does; DeviceIoControl hands
 *   the request to ioctl() on that handle;
 * - ioctl(): the modem line requests that a pty refuses succeed, so SerialPort.Open works;
 * - poll(): a wait with no time limit for data on a non-blocking port that has none ends at
 *   once, so SerialPort.ReadExisting returns "" as on Windows, where Mono would wait for data;
 * - access() and execve(): a .bat file is run by the batch runner winbat (on PATH).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <poll.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* true for a path that ends in .bat */
static int is_bat(const char *path)
{
   size_t length = path ? strlen(path) : 0;
   return length > 4 && strcasecmp(path + length - 4, ".bat") == 0;
}

/* the modem line requests succeed on a pty (with no line set) */
int ioctl(int fd, unsigned long request, ...)
{
   static int (*real_ioctl)(int, unsigned long, ...);
   va_list args;
   va_start(args, request);
   void *argument = va_arg(args, void *);
   va_end(args);
   if (!real_ioctl)
   {
      real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
   }
   int result = real_ioctl(fd, request, argument);
   if (result < 0 && errno == ENOTTY && isatty(fd)
      && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
   {
      if (request == TIOCMGET)
      {
         *(int *)argument = 0;
      }
      result = 0;
   }
   return result;
}

/* a port's wait for data with no time limit ends at once when no data has come */
int poll(struct pollfd *fds, nfds_t count, int timeout)
{
   static int (*real_poll)(struct pollfd *, nfds_t, int);
   int pending = 0;
   if (!real_poll)
   {
      real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
   }
   if (count == 1 && timeout < 0 && fds[0].events == POLLIN && isatty(fds[0].fd)
      && (fcntl(fds[0].fd, F_GETFL) & O_NONBLOCK) && ioctl(fds[0].fd, FIONREAD, &pending) == 0 && pending == 0)
   {
      fds[0].revents = POLLIN;
      return 1;
   }
   return real_poll(fds, count, timeout);
}

/* open a device: "\\.\COMn" is the port COMn in the working directory; -1 on failure */
intptr_t CreateFile(const char *name, uint32_t access_mode, uint32_t share_mode, void *security, uint32_t disposition,
                    uint32_t flags, void *template_file)
{
   if (strncmp(name, "\\\\.\\", 4) == 0)
   {
      name += 4;
   }
   return open(name, O_RDWR | O_NOCTTY);
}

/* send a control request to a device: the request is given to ioctl() with the output buffer */
int DeviceIoControl(intptr_t device, int32_t code, void *in_buffer, int32_t in_size, void *out_buffer, int32_t out_size,
                    int32_t *returned, void *overlapped)
{
   if (ioctl((int)device, (unsigned long)(uint32_t)code, out_buffer) < 0)
   {
      return 0;
   }
   *returned = out_size;
   return 1;
}

/* a .bat file counts as executable when it can be read */
int access(const char *path, int mode)
{
   static int (*real_access)(const char *, int);
   if (!real_access)
   {
      real_access = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
   }
   if (is_bat(path) && (mode & X_OK))
   {
      mode = R_OK;
   }
   return real_access(path, mode);
}

/* a .bat file is run by the batch runner */
int execve(const char *path, char *const argv[], char *const envp[])
{
   static int (*real_execve)(const char *, char *const[], char *const[]);
   if (!real_execve)
   {
      real_execve = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
   }
   if (is_bat(path))
   {
      char *const runner[] = { "env", "winbat", (char *)path, NULL };
      return real_execve("/usr/bin/env", runner, envp);
   }
   return real_execve(path, argv, envp);
}
