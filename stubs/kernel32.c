/*
 * Stand-in for the Win32 serial API of kernel32.dll, for Linux only.
 * SelreFen.Comm.Core.iSerialPort reaches serial devices through [DllImport("kernel32.dll")];
 * this file gives it just the functions it calls, under the same entry-point names and with its
 * declared arguments and structs, doing the work on a Linux tty through termios. A handle is the
 * file descriptor. Built by kernel32.targets as libkernel32.dll.so beside the program.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

/* Laid out as iSerialPort declares them (sequential, native sizes). */
typedef struct
{
    int32_t DCBlength;
    int32_t BaudRate;
    uint32_t flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct
{
    int32_t ReadIntervalTimeout;
    int32_t ReadTotalTimeoutMultiplier;
    int32_t ReadTotalTimeoutConstant;
    int32_t WriteTotalTimeoutMultiplier;
    int32_t WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct
{
    uint32_t Flags;
    uint32_t cbInQue;
    uint32_t cbOutQue;
} COMSTAT;

#define PURGE_TXCLEAR 0x0004
#define PURGE_RXCLEAR 0x0008
#define MAX_HANDLES 1024

/* The timeouts have no termios field, so they are kept per handle. */
static COMMTIMEOUTS timeouts[MAX_HANDLES];

static const struct { speed_t code; int32_t rate; } speeds[] =
{
    { B50, 50 }, { B75, 75 }, { B110, 110 }, { B134, 134 }, { B150, 150 }, { B200, 200 },
    { B300, 300 }, { B600, 600 }, { B1200, 1200 }, { B1800, 1800 }, { B2400, 2400 },
    { B4800, 4800 }, { B9600, 9600 }, { B19200, 19200 }, { B38400, 38400 }, { B57600, 57600 },
    { B115200, 115200 }, { B230400, 230400 }, { B460800, 460800 }, { B500000, 500000 },
    { B576000, 576000 }, { B921600, 921600 }, { B1000000, 1000000 }, { B1152000, 1152000 },
    { B1500000, 1500000 }, { B2000000, 2000000 }, { B2500000, 2500000 }, { B3000000, 3000000 },
    { B3500000, 3500000 }, { B4000000, 4000000 },
};
#define SPEED_COUNT (sizeof(speeds) / sizeof(speeds[0]))

static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };

/* Opens the device named by the port name, less the ':' that iSerialPort.Open appends. */
int CreateFile(const char *name, uint32_t access, int share, int security, int disposition,
               int flags, int template_file)
{
    char path[4096];
    size_t length = strlen(name);
    int fd;

    if (length == 0 || length >= sizeof(path))
        return -1;
    memcpy(path, name, length + 1);
    if (path[length - 1] == ':')
        path[length - 1] = '\0';
    fd = open(path, O_RDWR | O_NOCTTY);
    if (fd < 0)
        return -1;
    if (fd >= MAX_HANDLES)
    {
        close(fd);
        return -1;
    }
    memset(&timeouts[fd], 0, sizeof(COMMTIMEOUTS));
    return fd;
}

int GetCommState(int handle, DCB *dcb)
{
    struct termios t;
    speed_t code;
    size_t i;

    if (tcgetattr(handle, &t) != 0)
        return 0;
    code = cfgetospeed(&t);
    dcb->BaudRate = 0;
    for (i = 0; i < SPEED_COUNT; i++)
        if (speeds[i].code == code)
            dcb->BaudRate = speeds[i].rate;
    for (i = 0; i < 4; i++)
        if ((t.c_cflag & CSIZE) == sizes[i])
            dcb->ByteSize = (uint8_t)(5 + i);
    /* Win32 parity codes: 0 none, 1 odd, 2 even, 3 mark, 4 space. */
    if (!(t.c_cflag & PARENB))
        dcb->Parity = 0;
    else if (t.c_cflag & CMSPAR)
        dcb->Parity = (t.c_cflag & PARODD) ? 3 : 4;
    else
        dcb->Parity = (t.c_cflag & PARODD) ? 1 : 2;
    /* Win32 stop bit codes: 0 one, 1 one and a half, 2 two. */
    dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
    return 1;
}

/* Sets the line raw, as a Windows port is, then applies the DCB's line settings. A value that
   termios cannot express is refused and nothing is changed; one the device does not take is
   refused after the change. */
int SetCommState(int handle, DCB *dcb)
{
    static const tcflag_t parities[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR,
                                         PARENB | CMSPAR };
    const tcflag_t line = CSIZE | PARENB | PARODD | CMSPAR | CSTOPB;
    struct termios t, applied;
    size_t i;

    if (dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4
        || (dcb->StopBits != 0 && dcb->StopBits != 2) || tcgetattr(handle, &t) != 0)
        return 0;
    for (i = 0; i < SPEED_COUNT && speeds[i].rate != dcb->BaudRate; i++)
        ;
    if (i == SPEED_COUNT)
        return 0;
    cfmakeraw(&t);
    cfsetispeed(&t, speeds[i].code);
    cfsetospeed(&t, speeds[i].code);
    t.c_cflag &= ~line;
    t.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5] | parities[dcb->Parity];
    if (dcb->StopBits == 2)
        t.c_cflag |= CSTOPB;
    if (tcsetattr(handle, TCSANOW, &t) != 0 || tcgetattr(handle, &applied) != 0)
        return 0;
    /* tcsetattr succeeds when any part is applied; a device that kept its own value for a
       setting (a pseudo-terminal keeps 8 data bits and no parity) has refused it. */
    return (applied.c_cflag & line) == (t.c_cflag & line) && cfgetospeed(&applied) == speeds[i].code;
}

int GetCommTimeouts(int handle, COMMTIMEOUTS *value)
{
    if (handle < 0 || handle >= MAX_HANDLES)
        return 0;
    *value = timeouts[handle];
    return 1;
}

int SetCommTimeouts(int handle, COMMTIMEOUTS *value)
{
    if (handle < 0 || handle >= MAX_HANDLES)
        return 0;
    timeouts[handle] = *value;
    return 1;
}

/* Reports the bytes queued in each direction; a tty keeps no error state to clear here. */
int ClearCommError(intptr_t handle, uint32_t *errors, COMSTAT *stat)
{
    int in = 0, out = 0;

    if (ioctl((int)handle, TIOCINQ, &in) != 0 || ioctl((int)handle, TIOCOUTQ, &out) != 0)
        return 0;
    *errors = 0;
    stat->Flags = 0;
    stat->cbInQue = (uint32_t)in;
    stat->cbOutQue = (uint32_t)out;
    return 1;
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Reads until count bytes have come or the handle's total read timeout
   (multiplier * count + constant) has run out. With no total timeout it waits for all of them,
   unless the interval timeout is -1 (MAXDWORD), which returns at once with what is queued. */
int ReadFile(int handle, uint8_t *buffer, int count, int *read_count, int overlapped)
{
    COMMTIMEOUTS *limit = &timeouts[handle];
    long long total = (long long)limit->ReadTotalTimeoutMultiplier * count
                      + limit->ReadTotalTimeoutConstant;
    long long end = now_ms() + total;
    struct pollfd p;
    ssize_t n;

    *read_count = 0;
    while (*read_count < count)
    {
        long long left = end - now_ms();
        p.fd = handle;
        p.events = POLLIN;
        if (total > 0 && left <= 0)
            break;
        n = poll(&p, 1, total > 0 ? (int)left : (limit->ReadIntervalTimeout == -1 ? 0 : -1));
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return n == 0;
        n = read(handle, buffer + *read_count, (size_t)(count - *read_count));
        if (n <= 0)
            return 0;
        *read_count += (int)n;
    }
    return 1;
}

int WriteFile(int handle, const uint8_t *buffer, int count, int *written, int overlapped)
{
    ssize_t n;

    *written = 0;
    while (*written < count)
    {
        n = write(handle, buffer + *written, (size_t)(count - *written));
        if (n < 0 && errno == EINTR)
            continue;
        if (n < 0)
            return 0;
        *written += (int)n;
    }
    return 1;
}

int PurgeComm(int handle, uint32_t flags)
{
    if ((flags & PURGE_RXCLEAR) && tcflush(handle, TCIFLUSH) != 0)
        return 0;
    if ((flags & PURGE_TXCLEAR) && tcflush(handle, TCOFLUSH) != 0)
        return 0;
    return 1;
}

int CloseHandle(int handle)
{
    return close(handle) == 0;
}
