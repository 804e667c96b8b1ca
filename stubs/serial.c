/*
 * Stand-in for the Win32 serial-port calls of kernel32.dll that SerialComm.CommAPI (WxCommunication)
 * makes. Built as libkernel32.so for Mono on Linux, where kernel32.dll does not exist.
 *
 * A port name such as "COM3" or "COM3:" names the entry COM3 of the folder $CLICK_SERIAL_DIR
 * (~/.click/serial when unset): a symbolic link to a terminal device, such as a pseudo-terminal
 * of the stand-in device bus or a real /dev/ttyUSB0. CreateFile fails with error 2 when there is
 * no such entry, and with error 5 when another handle holds the port. The port is put in raw
 * mode; ReadFile returns at once with what is queued (the timeouts SerialPort.OpenPort sets), so
 * SetCommTimeouts has nothing more to do. Get/SetCommState map rate, data bits, parity, stop
 * bits and flow control onto termios; events are eventfds, one for each name.
 * Win32 error codes are left in errno, where Mono's Marshal.GetLastWin32Error reads them.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/eventfd.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>
#include <pthread.h>

#define ERROR_FILE_NOT_FOUND        2
#define ERROR_ACCESS_DENIED         5
#define ERROR_INVALID_HANDLE        6
#define ERROR_INVALID_PARAMETER     87

typedef struct {
    uint32_t DCBlength;
    uint32_t BaudRate;
    uint32_t flags;
    uint16_t wReserved;
    uint16_t XonLim;
    uint16_t XoffLim;
    uint8_t  ByteSize;
    uint8_t  Parity;
    uint8_t  StopBits;
    int8_t   XonChar;
    int8_t   XoffChar;
    int8_t   ErrorChar;
    int8_t   EofChar;
    int8_t   EvtChar;
    uint16_t wReserved1;
} DCB;

#define F_PARITY        (1u << 1)
#define F_OUTX_CTS_FLOW (1u << 2)
#define F_OUTX          (1u << 8)
#define F_INX           (1u << 9)

static const struct { uint32_t rate; speed_t speed; } rates[] = {
    {300, B300}, {600, B600}, {1200, B1200}, {2400, B2400}, {4800, B4800}, {9600, B9600},
    {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400},
    {460800, B460800}, {921600, B921600}
};

/* Leaves a Win32 error for GetLastWin32Error: -1 for the handle calls, FALSE for the others. */
static intptr_t fail(int win32_error)
{
    errno = win32_error;
    return -1;
}

static int failed(int win32_error)
{
    errno = win32_error;
    return 0;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t creation, uint32_t flags, void *template_file)
{
    const char *dir = getenv("CLICK_SERIAL_DIR"), *home = getenv("HOME");
    char port[64], path[4096];
    struct termios tio;
    size_t n;
    int fd;

    if (!name)
        return fail(ERROR_INVALID_PARAMETER);
    if (!strncmp(name, "\\\\.\\", 4))
        name += 4;
    snprintf(port, sizeof port, "%s", name);
    n = strlen(port);
    if (n && port[n - 1] == ':')
        port[n - 1] = 0;
    for (char *p = port; *p; p++)
        if (*p >= 'a' && *p <= 'z')
            *p -= 'a' - 'A';
    if (!*port || strchr(port, '/'))
        return fail(ERROR_FILE_NOT_FOUND);
    if (dir && *dir)
        snprintf(path, sizeof path, "%s/%s", dir, port);
    else
        snprintf(path, sizeof path, "%s/.click/serial/%s", home ? home : "/tmp", port);

    fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0)
        return fail(errno == EACCES || errno == EBUSY ? ERROR_ACCESS_DENIED : ERROR_FILE_NOT_FOUND);
    if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
        close(fd);
        return fail(ERROR_ACCESS_DENIED);
    }
    if (tcgetattr(fd, &tio) == 0) {
        cfmakeraw(&tio);
        tio.c_cflag |= CLOCAL | CREAD;
        tcsetattr(fd, TCSANOW, &tio);
    }
    return fd;
}

int CloseHandle(intptr_t handle)
{
    if (handle < 0 || close((int)handle) != 0)
        return failed(ERROR_INVALID_HANDLE);
    return 1;
}

int ReadFile(intptr_t handle, void *buffer, int count, int *read_count, void *overlapped)
{
    ssize_t r = read((int)handle, buffer, count);
    *read_count = 0;
    if (r < 0)
        return errno == EAGAIN ? 1 : failed(ERROR_INVALID_HANDLE);
    *read_count = (int)r;
    return 1;
}

int WriteFile(intptr_t handle, const void *buffer, uint32_t count, int *written, void *overlapped)
{
    uint32_t done = 0;
    while (done < count) {
        ssize_t w = write((int)handle, (const char *)buffer + done, count - done);
        if (w < 0 && errno == EAGAIN) {
            struct pollfd p = { (int)handle, POLLOUT, 0 };
            poll(&p, 1, 100);
            continue;
        }
        if (w < 0)
            break;
        done += (uint32_t)w;
    }
    *written = (int)done;
    if (done < count)
        return failed(ERROR_INVALID_HANDLE);
    return 1;
}

int SetupComm(intptr_t handle, uint32_t in_queue, uint32_t out_queue)
{
    if (handle < 0 || fcntl((int)handle, F_GETFD) < 0)
        return failed(ERROR_INVALID_HANDLE);
    return 1;
}

int SetCommTimeouts(intptr_t handle, const void *timeouts)
{
    return SetupComm(handle, 0, 0);
}

int GetCommState(intptr_t handle, DCB *dcb)
{
    struct termios tio;
    speed_t speed;
    if (handle < 0 || tcgetattr((int)handle, &tio) != 0)
        return failed(ERROR_INVALID_HANDLE);
    speed = cfgetospeed(&tio);
    dcb->DCBlength = sizeof(DCB);
    for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (rates[i].speed == speed)
            dcb->BaudRate = rates[i].rate;
    switch (tio.c_cflag & CSIZE) {
    case CS5: dcb->ByteSize = 5; break;
    case CS6: dcb->ByteSize = 6; break;
    case CS7: dcb->ByteSize = 7; break;
    default:  dcb->ByteSize = 8; break;
    }
    if (!(tio.c_cflag & PARENB))
        dcb->Parity = 0;
    else if (tio.c_cflag & CMSPAR)
        dcb->Parity = (tio.c_cflag & PARODD) ? 3 : 4;
    else
        dcb->Parity = (tio.c_cflag & PARODD) ? 1 : 2;
    dcb->StopBits = (tio.c_cflag & CSTOPB) ? 2 : 0;
    dcb->flags &= ~(F_PARITY | F_OUTX_CTS_FLOW | F_OUTX | F_INX);
    dcb->flags |= 1u /* fBinary */
        | ((tio.c_cflag & PARENB) ? F_PARITY : 0)
        | ((tio.c_cflag & CRTSCTS) ? F_OUTX_CTS_FLOW : 0)
        | ((tio.c_iflag & IXON) ? F_OUTX : 0)
        | ((tio.c_iflag & IXOFF) ? F_INX : 0);
    return 1;
}

int SetCommState(intptr_t handle, const DCB *dcb)
{
    struct termios tio;
    int found = 0;
    if (handle < 0 || tcgetattr((int)handle, &tio) != 0)
        return failed(ERROR_INVALID_HANDLE);
    for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (rates[i].rate == dcb->BaudRate) {
            cfsetspeed(&tio, rates[i].speed);
            found = 1;
        }
    if (!found || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
        return failed(ERROR_INVALID_PARAMETER);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
    tio.c_cflag |= dcb->ByteSize == 5 ? CS5 : dcb->ByteSize == 6 ? CS6 : dcb->ByteSize == 7 ? CS7 : CS8;
    switch (dcb->Parity) {
    case 1: tio.c_cflag |= PARENB | PARODD; break;
    case 2: tio.c_cflag |= PARENB; break;
    case 3: tio.c_cflag |= PARENB | PARODD | CMSPAR; break;
    case 4: tio.c_cflag |= PARENB | CMSPAR; break;
    }
    if (dcb->StopBits != 0)
        tio.c_cflag |= CSTOPB;
    if (dcb->flags & F_OUTX_CTS_FLOW)
        tio.c_cflag |= CRTSCTS;
    tio.c_iflag &= ~(IXON | IXOFF);
    if (dcb->flags & F_OUTX)
        tio.c_iflag |= IXON;
    if (dcb->flags & F_INX)
        tio.c_iflag |= IXOFF;
    tio.c_cc[VSTART] = dcb->XonChar;
    tio.c_cc[VSTOP] = dcb->XoffChar;
    if (tcsetattr((int)handle, TCSANOW, &tio) != 0)
        return failed(ERROR_INVALID_PARAMETER);
    return 1;
}

int EscapeCommFunction(intptr_t handle, uint32_t function)
{
    int bits, rc;
    switch (function) {
    case 1: rc = tcflow((int)handle, TCOOFF); break;                      /* SETXOFF */
    case 2: rc = tcflow((int)handle, TCOON); break;                       /* SETXON */
    case 3: bits = TIOCM_RTS; rc = ioctl((int)handle, TIOCMBIS, &bits); break;
    case 4: bits = TIOCM_RTS; rc = ioctl((int)handle, TIOCMBIC, &bits); break;
    case 5: bits = TIOCM_DTR; rc = ioctl((int)handle, TIOCMBIS, &bits); break;
    case 6: bits = TIOCM_DTR; rc = ioctl((int)handle, TIOCMBIC, &bits); break;
    case 8: rc = ioctl((int)handle, TIOCSBRK); break;
    case 9: rc = ioctl((int)handle, TIOCCBRK); break;
    default: rc = fcntl((int)handle, F_GETFD) < 0 ? -1 : 0; break;         /* RESETDEV */
    }
    if (rc != 0)
        return failed(ERROR_INVALID_PARAMETER);
    return 1;
}

/* Named events are shared: each CreateEvent of a name gives a handle of its own to the same event,
 * so closing one handle leaves the others working. */
static struct { char *name; int fd; } named[64];
static pthread_mutex_t events_lock = PTHREAD_MUTEX_INITIALIZER;

intptr_t CreateEvent(void *security, int manual_reset, int initial_state, const char *name)
{
    int fd = -1;
    pthread_mutex_lock(&events_lock);
    for (int i = 0; name && i < 64 && named[i].name; i++)
        if (!strcmp(named[i].name, name))
            fd = named[i].fd;
    if (fd < 0) {
        fd = eventfd(initial_state ? 1 : 0, EFD_NONBLOCK | EFD_CLOEXEC);
        for (int i = 0; name && fd >= 0 && i < 64; i++)
            if (!named[i].name) {
                named[i].name = strdup(name);
                named[i].fd = fd;
                break;
            }
    }
    if (fd >= 0 && name)
        fd = fcntl(fd, F_DUPFD_CLOEXEC, 0);
    pthread_mutex_unlock(&events_lock);
    return fd < 0 ? 0 : fd;
}

int SetEvent(intptr_t handle)
{
    uint64_t one = 1;
    if (write((int)handle, &one, sizeof one) != sizeof one && errno != EAGAIN)
        return failed(ERROR_INVALID_HANDLE);
    return 1;
}
