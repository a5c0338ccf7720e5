/*
 * Stand-in for usb_socket.dll, the native library of the USB dongle through which the add-in reaches the
 * display. The dongle is a device and can't be had here: this library does its work over ordinary TCP,
 * with only the entry points that the add-in calls (MultipleMarkPowerPointAddIn/src/UsbSocket.cs).
 *
 * One setting, read from the environment: USB_DONGLE_DISPLAY_IP, the display's IP address that the
 * dongle reports. Unset means no dongle is plugged in.
 *
 * Built as libusb_socket.so, the name under which Mono finds usb_socket.dll in the program's folder.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

static const char *display_ip(void)
{
    const char *ip = getenv("USB_DONGLE_DISPLAY_IP");
    return ip != NULL && ip[0] != '\0' ? ip : NULL;
}

int TcpSocket(void)
{
    return socket(AF_INET, SOCK_STREAM, 0);
}

/* 0 once connected. */
int TcpConnect(int sockfd, const char *ip, int port)
{
    struct sockaddr_in address = { 0 };
    address.sin_family = AF_INET;
    address.sin_port = htons((uint16_t)port);
    if (inet_pton(AF_INET, ip, &address.sin_addr) != 1)
        return -1;
    return connect(sockfd, (struct sockaddr *)&address, sizeof address) == 0 ? 0 : -1;
}

/* Shut down first, so that a receive blocked on another thread returns. */
int TcpClose(int sockfd)
{
    shutdown(sockfd, SHUT_RDWR);
    return close(sockfd);
}

/* 0 once all len bytes are sent. */
int TcpSend(int sockfd, const char *msg, int len)
{
    while (len > 0) {
        ssize_t sent = send(sockfd, msg, (size_t)len, MSG_NOSIGNAL);
        if (sent <= 0)
            return -1;
        msg += sent;
        len -= (int)sent;
    }
    return 0;
}

/* The bytes received, 0 when the peer has closed, below 0 on an error. */
int TcpRecv(int sockfd, char *msg, int length)
{
    return (int)recv(sockfd, msg, (size_t)length, 0);
}

/* 0 when the dongle is plugged in. */
unsigned char TcpQueryDongleIsConnected(void)
{
    return display_ip() != NULL ? 0 : 1;
}

/* 0 when the dongle's network is ready: here, as soon as it is plugged in. */
unsigned char TcpQueryDongleIsReady(void)
{
    return TcpQueryDongleIsConnected();
}

/* 0, and the display's address; the dongle reports no port, and the caller uses its own. */
int TcpUsbGetNetworkEndpoint(const char **ip, intptr_t *port)
{
    *ip = display_ip();
    *port = 0;
    return *ip != NULL ? 0 : -1;
}
