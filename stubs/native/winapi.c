/* Stand-in for the Windows DLLs the code calls by P/Invoke (kernel32, shell32, shlwapi, user32,
 * fltlib), built as libsyncdrivenative.so and mapped by <dllmap> in SyncDrive.exe.config.
 *
 * Strings: under Mono on Linux a string or StringBuilder declared with no CharSet, CharSet.Ansi,
 * CharSet.Auto or UnmanagedType.LPTStr arrives as UTF-8 (char *), so every function here takes
 * UTF-8. CharSet.Unicode would pass UTF-16, which is refused (see is_utf16).
 *
 * Build: gcc -shared -fPIC -O2 -o libsyncdrivenative.so winapi.c
 */
#include <errno.h>
#include <limits.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define DDD_REMOVE_DEFINITION 0x00000002

/* A device name such as "X:" passed as UTF-16 has a zero second byte. */
static int is_utf16(const char *name)
{
    return name[0] != 0 && name[1] == 0;
}

/* ---- kernel32 ---- */

/*
 * DefineDosDevice: the device "X:" becomes a symbolic link named "X:" in the current working
 * folder, pointing at the absolute target folder, so "X:/dir/file" resolves. A new definition
 * replaces an existing link; DDD_REMOVE_DEFINITION unlinks it. Returns nonzero on success.
 */
int DefineDosDevice(unsigned int flags, const char *deviceName, const char *targetPath)
{
    struct stat st;
    char target[PATH_MAX];

    if (deviceName == NULL || is_utf16(deviceName))
    {
        errno = EINVAL;
        return 0;
    }
    if (flags & DDD_REMOVE_DEFINITION)
    {
        if (lstat(deviceName, &st) != 0 || !S_ISLNK(st.st_mode))
        {
            errno = ENOENT;
            return 0;
        }
        return unlink(deviceName) == 0;
    }
    if (targetPath == NULL || targetPath[0] == 0)
    {
        errno = EINVAL;
        return 0;
    }
    // Windows stores the full path of a relative target.
    if (targetPath[0] == '/')
    {
        snprintf(target, sizeof target, "%s", targetPath);
    }
    else
    {
        if (getcwd(target, sizeof target) == NULL)
        {
            return 0;
        }
        size_t used = strlen(target);
        snprintf(target + used, sizeof target - used, "/%s", targetPath);
    }
    if (lstat(deviceName, &st) == 0)
    {
        if (!S_ISLNK(st.st_mode) || unlink(deviceName) != 0)
        {
            errno = EEXIST;
            return 0;
        }
    }
    return symlink(target, deviceName) == 0;
}

/*
 * QueryDosDevice: writes "\??\" + link target as Windows does for a mapped drive
 * ("\??\C:\path" there, "\??\/home/u/path" here), ended by two NULs, and returns the number of
 * characters stored; 0 when "X:" is no link or the buffer is too small.
 */
unsigned int QueryDosDevice(const char *deviceName, char *targetPath, unsigned int ucchMax)
{
    char link[PATH_MAX];
    ssize_t length;
    size_t needed;

    if (deviceName == NULL || targetPath == NULL || is_utf16(deviceName))
    {
        errno = EINVAL;
        return 0;
    }
    length = readlink(deviceName, link, sizeof link - 1);
    if (length < 0)
    {
        return 0;
    }
    link[length] = 0;
    needed = 4 + (size_t)length + 2;
    if (needed > ucchMax)
    {
        errno = ERANGE;
        return 0;
    }
    memcpy(targetPath, "\\??\\", 4);
    memcpy(targetPath + 4, link, (size_t)length + 1);
    targetPath[needed - 1] = 0;
    return (unsigned int)needed;
}

/* kernel32 CloseHandle: the only handles handed out here are the minifilter ports below. */
int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

/* ---- fltlib (the minifilter kernel driver) ----
 * A plain stand-in for the driver that holds the drive to the user's quota: connecting to its
 * port and sending it a message (the quota) succeed; nothing is enforced. HRESULT 0 is S_OK. */

int FilterConnectCommunicationPort(const void *portName, unsigned int options, const void *context,
                                   unsigned short sizeOfContext, const void *securityAttributes,
                                   void **port)
{
    (void)portName; (void)options; (void)context; (void)sizeOfContext; (void)securityAttributes;
    *port = (void *)1;
    return 0;
}

int FilterSendMessage(void *port, const void *inBuffer, unsigned int inBufferSize, void *outBuffer,
                      unsigned int outBufferSize, unsigned int *bytesReturned)
{
    (void)port; (void)inBuffer; (void)inBufferSize; (void)outBuffer; (void)outBufferSize;
    *bytesReturned = 0;
    return 0;
}

int FilterDetach(const void *filterName, const void *volumeName, const void *instanceName)
{
    (void)filterName; (void)volumeName; (void)instanceName;
    return 0;
}

/* ---- shell32 ---- */

/* SHChangeNotify: no shell here to notify. */
void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}

/* ---- shlwapi ---- */

/*
 * Formats as Windows does: below 1024 "532 bytes"; otherwise the value in KB, MB, GB, TB, PB or
 * EB below 1000 with three significant digits, truncated ("1.95 KB", "12.3 MB", "0.97 MB").
 */
static void format_byte_size(uint64_t size, char *buffer, unsigned int cch)
{
    static const char *units[] = { "KB", "MB", "GB", "TB", "PB", "EB" };
    double unit = 1024.0;
    int index = 0;

    if (buffer == NULL || cch == 0)
    {
        return;
    }
    if (size < 1024)
    {
        snprintf(buffer, cch, "%u bytes", (unsigned int)size);
        return;
    }
    while (index < 5 && (double)size >= 1000.0 * unit)
    {
        unit *= 1024.0;
        index++;
    }
    double value = (double)size / unit;
    if (value < 10.0)
    {
        snprintf(buffer, cch, "%.2f %s", floor(value * 100.0) / 100.0, units[index]);
    }
    else if (value < 100.0)
    {
        snprintf(buffer, cch, "%.1f %s", floor(value * 10.0) / 10.0, units[index]);
    }
    else
    {
        snprintf(buffer, cch, "%.0f %s", floor(value), units[index]);
    }
}

/* StrFormatByteSize (W form: 64-bit size); returns the buffer, as Windows does. */
int64_t StrFormatByteSize(int64_t size, char *buffer, int cch)
{
    if (buffer == NULL || cch <= 0)
    {
        return 0;
    }
    if (size < 0)
    {
        snprintf(buffer, (size_t)cch, "%lld bytes", (long long)size);
    }
    else
    {
        format_byte_size((uint64_t)size, buffer, (unsigned int)cch);
    }
    return (int64_t)(intptr_t)buffer;
}

/* StrFormatByteSize64; returns the buffer, as Windows does. */
char *StrFormatByteSize64(uint64_t size, char *buffer, unsigned int cch)
{
    format_byte_size(size, buffer, cch);
    return buffer;
}

/* ---- user32: no window manager to drive ---- */

int ShowWindow(void *hWnd, int cmdShow)
{
    (void)hWnd;
    (void)cmdShow;
    return 0;
}

int SetForegroundWindow(void *hWnd)
{
    (void)hWnd;
    return 0;
}

int IsIconic(void *hWnd)
{
    (void)hWnd;
    return 0;
}
