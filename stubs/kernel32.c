/***************************************************************************\
 *  kernel32.c - Stand-in
 *
 *  Stands in for the Windows comm API of kernel32.dll that SerialPortFixer
 *  calls, over a Linux tty. Built as libkernel32.so beside the exe and
 *  mapped by App.config for Mono only. \\.\COMn is the file COMn in the
 *  folder named by the environment variable KERNEL32_COMDIR; nothing else
 *  is ever opened. Mono cannot signal the OVERLAPPED event, so waits and
 *  reads work synchronously. Mono never hands the handle's close to this
 *  library: CancelIo, which SerialPortFixer calls before each close, closes
 *  the tty and leaves the wait pending, as CancelIo from another thread
 *  leaves it on Windows, until Close() aborts the receive thread.
\***************************************************************************/
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define FILE_TYPE_CHAR  0x0002
#define EV_RXCHAR       0x0001
#define ERROR_IO_PENDING 997
#define MS_CTS_ON       0x0010
#define MS_DSR_ON       0x0020
#define MS_RING_ON      0x0040
#define MS_RLSD_ON      0x0080

typedef struct
{
    uint32_t DCBlength;
    uint32_t BaudRate;
    uint32_t Flags;
    uint16_t wReserved;
    uint16_t XonLim;
    uint16_t XoffLim;
    uint8_t  ByteSize;
    uint8_t  Parity;
    uint8_t  StopBits;
    uint8_t  XonChar;
    uint8_t  XoffChar;
    uint8_t  ErrorChar;
    uint8_t  EofChar;
    uint8_t  EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct
{
    int fd;         // The tty, -1 once cancelled
    int cancel[2];  // Written by CancelIo to end a pending wait
} COMPORT;

static const struct { uint32_t baud; speed_t speed; } s_Speeds[] =
{
    { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 },
    { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 },
    { 115200, B115200 }, { 230400, B230400 }
};

void *CreateFile(const char *name, int access, int share, void *security, int creation, int flags, void *templ)
{
    const char *dir = getenv("KERNEL32_COMDIR");
    const char *n = name + 4;
    char path[4096];
    COMPORT *port;
    int fd;

    // Only \\.\COMn, the file COMn in KERNEL32_COMDIR
    if (strncmp(name, "\\\\.\\", 4) != 0 || strncasecmp(n, "COM", 3) != 0 || !n[3]
        || strspn(n + 3, "0123456789") != strlen(n + 3) || dir == NULL)
    {
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    snprintf(path, sizeof(path), "%s/COM%s", dir, n + 3);
    fd = open(path, O_RDWR | O_NOCTTY);
    if (fd < 0)
        return INVALID_HANDLE_VALUE;
    if (!isatty(fd))
    {
        close(fd);
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    port = calloc(1, sizeof(COMPORT));
    port->fd = fd;
    if (pipe(port->cancel) != 0)
    {
        close(fd);
        free(port);
        return INVALID_HANDLE_VALUE;
    }
    return port;
}

int GetFileType(COMPORT *port)
{
    return FILE_TYPE_CHAR;
}

int GetCommState(COMPORT *port, DCB *dcb)
{
    struct termios t;
    size_t i;

    if (tcgetattr(port->fd, &t) != 0)
        return 0;
    for (i = 0; i < sizeof(s_Speeds) / sizeof(s_Speeds[0]); i++)
        if (s_Speeds[i].speed == cfgetospeed(&t))
            dcb->BaudRate = s_Speeds[i].baud;
    switch (t.c_cflag & CSIZE)
    {
        case CS5: dcb->ByteSize = 5; break;
        case CS6: dcb->ByteSize = 6; break;
        case CS7: dcb->ByteSize = 7; break;
        default:  dcb->ByteSize = 8; break;
    }
    dcb->Parity = (t.c_cflag & PARENB) ? ((t.c_cflag & PARODD) ? 1 : 2) : 0;
    dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
    return 1;
}

int SetCommState(COMPORT *port, DCB *dcb)
{
    struct termios t;
    size_t i;

    if (tcgetattr(port->fd, &t) != 0)
        return 0;
    for (i = 0; i < sizeof(s_Speeds) / sizeof(s_Speeds[0]); i++)
        if (s_Speeds[i].baud == dcb->BaudRate)
            break;
    if (i == sizeof(s_Speeds) / sizeof(s_Speeds[0]))
    {
        errno = EINVAL;
        return 0;
    }
    // Raw, 8 data bits, no parity, one stop bit
    cfmakeraw(&t);
    t.c_cflag &= ~(PARENB | CSTOPB);
    t.c_cflag |= CS8 | CLOCAL | CREAD;
    cfsetispeed(&t, s_Speeds[i].speed);
    cfsetospeed(&t, s_Speeds[i].speed);
    return tcsetattr(port->fd, TCSANOW, &t) == 0;
}

int ClearCommError(COMPORT *port, uint32_t *errors, uint32_t *stat)
{
    int queued = 0;

    if (errors)
        *errors = 0;
    if (stat)
    {
        ioctl(port->fd, FIONREAD, &queued);
        stat[0] = 0;
        stat[1] = (uint32_t)queued;
        stat[2] = 0;
    }
    return port->fd >= 0;
}

int SetCommMask(COMPORT *port, uint32_t mask)
{
    return port->fd >= 0;
}

int WaitCommEvent(COMPORT *port, uint32_t *mask, void *overlapped)
{
    struct pollfd fds[2] = { { port->fd, POLLIN, 0 }, { port->cancel[0], POLLIN, 0 } };

    // Block until input is there, the tty's peer is gone, or CancelIo was called on this handle
    while (port->fd >= 0 && poll(fds, 2, -1) < 0 && errno == EINTR)
        ;
    if (port->fd < 0 || fds[1].revents)
    {
        errno = ERROR_IO_PENDING;
        return 0;
    }
    if (!(fds[0].revents & POLLIN))
    {
        errno = EIO;
        return 0;
    }
    *mask = EV_RXCHAR;
    return 1;
}

int ReadFile(COMPORT *port, uint8_t *buffer, uint32_t size, uint32_t *nread, void *overlapped)
{
    ssize_t n = port->fd < 0 ? -1 : read(port->fd, buffer, size);

    // A tty whose peer is gone reads nothing: fail, so that the wait ends
    *nread = n > 0 ? (uint32_t)n : 0;
    if (n == 0)
        errno = EIO;
    return n > 0;
}

int CancelIo(COMPORT *port)
{
    int fd = port->fd;

    // Ends the pending wait and closes the tty; the handle itself stays valid.
    if (fd >= 0)
    {
        port->fd = -1;
        if (write(port->cancel[1], "", 1) < 0)
            return 0;
        close(fd);
    }
    return 1;
}

int GetCommModemStatus(COMPORT *port, uint32_t *status)
{
    int bits = 0;

    if (ioctl(port->fd, TIOCMGET, &bits) != 0)
        bits = 0;
    *status = ((bits & TIOCM_CTS) ? MS_CTS_ON : 0) | ((bits & TIOCM_DSR) ? MS_DSR_ON : 0)
            | ((bits & TIOCM_RI) ? MS_RING_ON : 0) | ((bits & TIOCM_CD) ? MS_RLSD_ON : 0);
    return port->fd >= 0;
}
