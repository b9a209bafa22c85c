/*
 * Stands in for adsrtcln.dll, the classic route client (outside native code), as Routing and
 * HeartbeatClient import it: RouteMgmtClientConnect, RouteMgmtClientDisconnect and
 * RouteMgmtRouteAddW. Strings arrive as UTF-16 (CharSet.Unicode / LPWStr). A route is added with
 * `ip route add NETWORK/MASK via GATEWAY`, and only inside a private network namespace (stubs/netns): when
 * this process shares the machine's own network namespace, the call is refused.
 * Returns 0 on success, otherwise an error code (5 refused, 87 bad parameter, else ip's exit code).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/types.h>
#include <sys/wait.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87

typedef struct {
    uint32_t reserved;
} route_client;

/* UTF-16 (as Mono marshals LPWStr) to ASCII; addresses hold nothing else. */
static int narrow(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;
    if (!w)
        return -1;
    for (; w[i]; i++) {
        if (i + 1 >= size || w[i] > 0x7f)
            return -1;
        out[i] = (char)w[i];
    }
    out[i] = '\0';
    return 0;
}

/* Private when this process's network namespace differs from PID 1's; where /proc/1 cannot be read,
 * from the one stubs/netns left in STUBS_NETNS_OUTER. Neither known: not private. */
static int in_private_netns(void)
{
    char self[128], outer[128];
    const char *env = getenv("STUBS_NETNS_OUTER");
    ssize_t a = readlink("/proc/self/ns/net", self, sizeof(self) - 1);
    ssize_t b = readlink("/proc/1/ns/net", outer, sizeof(outer) - 1);
    if (a <= 0)
        return 0;
    self[a] = '\0';
    if (b > 0)
        outer[b] = '\0';
    else if (env && *env)
        snprintf(outer, sizeof(outer), "%s", env);
    else
        return 0;
    return strcmp(self, outer) != 0;
}

void *RouteMgmtClientConnect(uint32_t dwImustBeZeroForNow)
{
    route_client *client = calloc(1, sizeof(route_client));
    if (client)
        client->reserved = dwImustBeZeroForNow;
    fprintf(stderr, "adsrtcln: client connected\n");
    return client;
}

uint32_t RouteMgmtClientDisconnect(void *hConnectHandle)
{
    free(hConnectHandle);
    fprintf(stderr, "adsrtcln: client disconnected\n");
    return 0;
}

uint32_t RouteMgmtRouteAddW(const uint16_t *szComputer, uint32_t dwPort, const uint16_t *szNetwork,
                            const uint16_t *szMask, const uint16_t *szGateway, uint32_t dwIfIndex,
                            uint32_t dwFlags)
{
    char network[64], mask[64], gateway[64], dest[130];
    int status;
    pid_t pid;

    (void)szComputer; (void)dwPort; (void)dwIfIndex; (void)dwFlags;
    if (narrow(szNetwork, network, sizeof(network)) || narrow(szMask, mask, sizeof(mask)) ||
        narrow(szGateway, gateway, sizeof(gateway)))
        return ERROR_INVALID_PARAMETER;
    if (!in_private_netns()) {
        fprintf(stderr, "adsrtcln: refused route %s/%s via %s: not in a private network namespace\n",
                network, mask, gateway);
        return ERROR_ACCESS_DENIED;
    }
    snprintf(dest, sizeof(dest), "%s/%s", network, mask);
    pid = fork();
    if (pid < 0)
        return ERROR_ACCESS_DENIED;
    if (pid == 0) {
        execlp("ip", "ip", "route", "add", dest, "via", gateway, (char *)NULL);
        _exit(127);
    }
    if (waitpid(pid, &status, 0) < 0)
        return ERROR_ACCESS_DENIED;
    status = WIFEXITED(status) ? WEXITSTATUS(status) : 1;
    fprintf(stderr, "adsrtcln: ip route add %s via %s -> %d\n", dest, gateway, status);
    return (uint32_t)status;
}
