/*
 * Stand-in for the Android emulator's main process, named like a row of the program's table. It
 * runs until it is killed. "dnplayer PORT [STATE]" has bridge debugging on: like the device's bridge
 * daemon it listens on 127.0.0.1:PORT and greets each connection with its state, "device" unless
 * STATE says otherwise (such as "unauthorized"). Without PORT, bridge debugging is off.
 */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2)
        for (;;) pause();
    const char *state = argc > 2 ? argv[2] : "device";
    int s = socket(AF_INET, SOCK_STREAM, 0), on = 1;
    struct sockaddr_in a = {.sin_family = AF_INET, .sin_port = htons(atoi(argv[1]))};
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(s, (struct sockaddr *)&a, sizeof a) || listen(s, 8)) { perror("dnplayer"); return 1; }
    for (;;)
    {
        int c = accept(s, NULL, NULL);
        if (c < 0) continue;
        if (write(c, state, strlen(state)) < 0) perror("dnplayer");
        close(c);
    }
}
