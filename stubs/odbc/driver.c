/* Stand-in for the "SQL SERVER" ODBC driver, for this project's tests and example only: it can only
 * browse. SQLBrowseConnect asks SQL Server Resolution Protocol (UDP 1434) at the host named by the
 * setting SSRP_HOST (default 127.0.0.1) for its instances, and lists those that answer within half a
 * second as "SERVER:Server={...};UID:Login ID=?;PWD:Password=?": the host name alone for the default
 * instance MSSQLSERVER, host\instance for the others. */
#include <arpa/inet.h>
#include <errno.h>
#include <poll.h>
#include <sql.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <sys/socket.h>
#include <unistd.h>

static long now(void) /* milliseconds */
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE input, SQLHANDLE *output)
{
    *output = calloc(1, 1);
    return *output ? SQL_SUCCESS : SQL_ERROR;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE handle)
{
    free(handle);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV env, SQLINTEGER attribute, SQLPOINTER value, SQLINTEGER length)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLBrowseConnect(SQLHDBC dbc, SQLCHAR *in, SQLSMALLINT inLength,
                                   SQLCHAR *out, SQLSMALLINT outMax, SQLSMALLINT *outLength)
{
    const char *host = getenv("SSRP_HOST");
    char list[4096] = "", reply[4096], result[4200];
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(1434) };
    long end = now() + 500;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    ssize_t n;

    inet_pton(AF_INET, host ? host : "127.0.0.1", &to.sin_addr);
    sendto(s, "\x03", 1, 0, (struct sockaddr *)&to, sizeof to); /* CLNT_UCAST_EX: every instance */
    /* SVR_RESP (5), a two-byte size, then records "ServerName;h;InstanceName;i;...;;" */
    for (;;) {
        char *p = reply + 3, *key, *server = NULL, *instance = NULL;
        struct pollfd ready = { s, POLLIN, 0 };
        long left = end - now();
        /* Signals (Mono's GC stops every thread with one) end a poll early with EINTR: wait on. */
        if (left > 0 && poll(&ready, 1, left) < 0 && errno == EINTR) continue;
        if (!(ready.revents & POLLIN)) break;
        n = recv(s, reply, sizeof reply - 1, 0);
        if (n <= 3 || reply[0] != 5) break;
        reply[n] = 0;
        while ((key = strsep(&p, ";")) != NULL) {
            if (*key != 0) {
                char *value = strsep(&p, ";");
                if (strcasecmp(key, "ServerName") == 0) server = value;
                if (strcasecmp(key, "InstanceName") == 0) instance = value;
            } else if (server) {
                size_t used = strlen(list);
                int named = instance && strcasecmp(instance, "MSSQLSERVER") != 0;
                snprintf(list + used, sizeof list - used, "%s%s%s%s", used ? "," : "", server,
                         named ? "\\" : "", named ? instance : "");
                server = instance = NULL;
            }
        }
    }
    close(s);
    snprintf(result, sizeof result, "SERVER:Server={%s};UID:Login ID=?;PWD:Password=?", list);
    if (outLength) *outLength = strlen(result);
    if (out && outMax > 0) snprintf((char *)out, outMax, "%s", result);
    return SQL_NEED_DATA;
}
