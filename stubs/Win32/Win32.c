/*
 * Stand-in for the Windows system calls that 002 (DorviLin.Utils, RouterClient) and the service stand-in make
 * (see README). amazon.lib.dll.config and Service.exe.config map "kernel32.dll" and "advapi32.dll" here.
 *  - kernel32 named pipes: "\\.\pipe\NAME" is the Unix socket NAME in $DORVILIN_PIPE_DIR (else /tmp/dorvilin-<uid>).
 *    CreateFileA connects to it; CreateNamedPipeA listens on it (one listening socket a name, each instance a dup of
 *    it) and ConnectNamedPipe turns the instance into the accepted connection. A handle is the file descriptor.
 *  - advapi32 registry: keys are folders under $DORVILIN_REGISTRY (else ~/.config/DorviLin/registry)/<hive>/,
 *    names compared without case as Windows does; a value is a file: its type (4 bytes, little endian), then its data.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define INVALID_HANDLE ((intptr_t)-1)
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234

/* ---- kernel32: named pipes ---- */

static const char pipe_prefix[] = "\\\\.\\pipe\\";

static int mkdirs(const char *path)
{
	char tmp[4096];
	size_t n = strlen(path);
	if (n >= sizeof(tmp))
		return -1;
	memcpy(tmp, path, n + 1);
	for (char *p = tmp + 1; *p; p++) {
		if (*p == '/') {
			*p = 0;
			mkdir(tmp, 0700);
			*p = '/';
		}
	}
	return mkdir(tmp, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

/* the socket address of a pipe name; 0 if the name is no pipe or too long */
static int pipe_addr(const char *name, struct sockaddr_un *addr)
{
	char dir[256];
	if (name == NULL || strncmp(name, pipe_prefix, sizeof(pipe_prefix) - 1) != 0)
		return 0;
	const char *env = getenv("DORVILIN_PIPE_DIR");
	if (env != NULL && *env)
		snprintf(dir, sizeof(dir), "%s", env);
	else
		snprintf(dir, sizeof(dir), "/tmp/dorvilin-%u", (unsigned)getuid());
	mkdirs(dir);
	memset(addr, 0, sizeof(*addr));
	addr->sun_family = AF_UNIX;
	int n = snprintf(addr->sun_path, sizeof(addr->sun_path), "%s/%s", dir, name + sizeof(pipe_prefix) - 1);
	return n > 0 && (size_t)n < sizeof(addr->sun_path);
}

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t flags, intptr_t templ)
{
	struct sockaddr_un addr;
	if (!pipe_addr(name, &addr)) {
		errno = ENOENT;
		return INVALID_HANDLE;
	}
	int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
	if (fd < 0)
		return INVALID_HANDLE;
	if (connect(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
		int e = errno;
		close(fd);
		errno = e;
		return INVALID_HANDLE;
	}
	return fd;
}

/* listening sockets by path: every instance of a pipe name shares one */
static pthread_mutex_t listeners_lock = PTHREAD_MUTEX_INITIALIZER;
static struct listener { char path[sizeof(((struct sockaddr_un *)0)->sun_path)]; int fd; } *listeners;
static int listeners_count;

intptr_t CreateNamedPipeA(const char *name, uint32_t openMode, uint32_t pipeMode, uint32_t maxInstances,
	uint32_t outBufferSize, uint32_t inBufferSize, uint32_t defaultTimeOut, void *security)
{
	struct sockaddr_un addr;
	if (!pipe_addr(name, &addr)) {
		errno = EINVAL;
		return INVALID_HANDLE;
	}
	int lfd = -1;
	pthread_mutex_lock(&listeners_lock);
	for (int i = 0; i < listeners_count; i++)
		if (strcmp(listeners[i].path, addr.sun_path) == 0)
			lfd = listeners[i].fd;
	if (lfd < 0) {
		lfd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
		unlink(addr.sun_path);
		if (lfd >= 0 && (bind(lfd, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(lfd, 16) != 0)) {
			close(lfd);
			lfd = -1;
		}
		if (lfd >= 0) {
			listeners = realloc(listeners, sizeof(*listeners) * (listeners_count + 1));
			strcpy(listeners[listeners_count].path, addr.sun_path);
			listeners[listeners_count++].fd = lfd;
		}
	}
	int fd = lfd < 0 ? -1 : fcntl(lfd, F_DUPFD_CLOEXEC, 0);
	pthread_mutex_unlock(&listeners_lock);
	return fd < 0 ? INVALID_HANDLE : fd;
}

/* waits for a client on the pipe instance; the handle then is the connection */
int ConnectNamedPipe(intptr_t h, void *overlapped)
{
	/* a signal (Mono aborting the thread at exit) ends the wait as a failure */
	int cfd = accept((int)h, NULL, NULL);
	if (cfd < 0)
		return 0;
	int r = dup3(cfd, (int)h, O_CLOEXEC);
	close(cfd);
	return r >= 0;
}

int DisconnectNamedPipe(intptr_t h)
{
	return shutdown((int)h, SHUT_RDWR) == 0;
}

int ReadFile(intptr_t h, void *buf, uint32_t count, uint32_t *read_count, void *overlapped)
{
	/* a signal (Mono aborting the thread at exit) ends the read as a failure */
	ssize_t r = read((int)h, buf, count);
	if (read_count)
		*read_count = r > 0 ? (uint32_t)r : 0;
	return r > 0 || (r == 0 && count == 0);
}

int WriteFile(intptr_t h, const void *buf, uint32_t count, uint32_t *written, void *overlapped)
{
	uint32_t done = 0;
	while (done < count) {
		ssize_t r = send((int)h, (const char *)buf + done, count - done, MSG_NOSIGNAL);
		if (r < 0 && errno == ENOTSOCK)
			r = write((int)h, (const char *)buf + done, count - done);
		if (r < 0 && errno == EINTR)
			continue;
		if (r <= 0)
			break;
		done += (uint32_t)r;
	}
	if (written)
		*written = done;
	return done == count;
}

int CloseHandle(intptr_t h)
{
	return close((int)h) == 0;
}

/* ---- advapi32: the registry ---- */

typedef struct { char path[4096]; } regkey;

static void utf16_to_utf8_lower(const uint16_t *s, char *out, size_t n)
{
	size_t o = 0;
	for (; s != NULL && *s && o + 4 < n; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
			s++;
		}
		if (c >= 'A' && c <= 'Z')
			c += 'a' - 'A';
		if (c == '\\')
			c = '/';
		if (c < 0x80)
			out[o++] = (char)c;
		else if (c < 0x800) {
			out[o++] = (char)(0xC0 | (c >> 6));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[o++] = (char)(0xE0 | (c >> 12));
			out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[o++] = (char)(0xF0 | (c >> 18));
			out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
			out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[o] = 0;
}

/* the folder of a key: a predefined hive or an open key, then the sub key */
static int key_path(uintptr_t hkey, const uint16_t *sub, char *out, size_t n)
{
	char base[4096], subp[2048];
	if (hkey == 0x80000001u || hkey == 0x80000002u) {
		const char *env = getenv("DORVILIN_REGISTRY");
		const char *home = getenv("HOME");
		if (env != NULL && *env)
			snprintf(base, sizeof(base), "%s", env);
		else
			snprintf(base, sizeof(base), "%s/.config/DorviLin/registry", home ? home : "/tmp");
		strcat(base, hkey == 0x80000001u ? "/hkey_current_user" : "/hkey_local_machine");
	} else if (hkey != 0)
		snprintf(base, sizeof(base), "%s", ((regkey *)hkey)->path);
	else
		return 0;
	utf16_to_utf8_lower(sub, subp, sizeof(subp));
	return snprintf(out, n, "%s%s%s", base, subp[0] ? "/" : "", subp) < (int)n;
}

static int open_key(uintptr_t hkey, const uint16_t *sub, int create, intptr_t *result)
{
	regkey k;
	struct stat st;
	if (!key_path(hkey, sub, k.path, sizeof(k.path)))
		return ERROR_INVALID_HANDLE;
	if (create && mkdirs(k.path) != 0)
		return ERROR_ACCESS_DENIED;
	if (stat(k.path, &st) != 0 || !S_ISDIR(st.st_mode))
		return ERROR_FILE_NOT_FOUND;
	regkey *h = malloc(sizeof(regkey));
	*h = k;
	*result = (intptr_t)h;
	return ERROR_SUCCESS;
}

int RegOpenKeyExW(uintptr_t hkey, const uint16_t *sub, int options, int sam, intptr_t *result)
{
	return open_key(hkey, sub, 0, result);
}

int RegCreateKeyExW(uintptr_t hkey, const uint16_t *sub, void *reserved, const uint16_t *cls, int options, int sam,
	void *security, intptr_t *result, uint32_t *disposition)
{
	return open_key(hkey, sub, 1, result);
}

static void value_path(intptr_t key, const uint16_t *name, char *out, size_t n)
{
	char v[1024];
	utf16_to_utf8_lower(name, v, sizeof(v));
	for (char *p = v; *p; p++)
		if (*p == '/')
			*p = '\\';
	snprintf(out, n, "%s/%s.value", ((regkey *)key)->path, v[0] ? v : "@");
}

int RegQueryValueExW(intptr_t key, const uint16_t *name, void *reserved, int *type, uint8_t *data, int *size)
{
	char path[8192];
	if (key == 0)
		return ERROR_INVALID_HANDLE;
	value_path(key, name, path, sizeof(path));
	FILE *f = fopen(path, "rb");
	if (f == NULL)
		return ERROR_FILE_NOT_FOUND;
	uint8_t t[4] = { 0 };
	size_t got = fread(t, 1, 4, f);
	fseek(f, 0, SEEK_END);
	long len = ftell(f) - 4;
	if (got != 4 || len < 0) {
		fclose(f);
		return ERROR_FILE_NOT_FOUND;
	}
	if (type)
		*type = t[0] | t[1] << 8 | t[2] << 16 | t[3] << 24;
	int res = ERROR_SUCCESS;
	if (data != NULL && size != NULL && *size < len)
		res = ERROR_MORE_DATA;
	else if (data != NULL) {
		fseek(f, 4, SEEK_SET);
		if (fread(data, 1, (size_t)len, f) != (size_t)len)
			res = ERROR_FILE_NOT_FOUND;
	}
	if (size)
		*size = (int)len;
	fclose(f);
	return res;
}

int RegSetValueExW(intptr_t key, const uint16_t *name, void *reserved, int type, const uint8_t *data, int size)
{
	char path[8192];
	if (key == 0)
		return ERROR_INVALID_HANDLE;
	value_path(key, name, path, sizeof(path));
	FILE *f = fopen(path, "wb");
	if (f == NULL)
		return ERROR_ACCESS_DENIED;
	uint8_t t[4] = { (uint8_t)type, (uint8_t)(type >> 8), (uint8_t)(type >> 16), (uint8_t)(type >> 24) };
	int ok = fwrite(t, 1, 4, f) == 4 && (size <= 0 || fwrite(data, 1, (size_t)size, f) == (size_t)size);
	return fclose(f) == 0 && ok ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

int RegCloseKey(intptr_t key)
{
	if (key == 0)
		return ERROR_INVALID_HANDLE;
	free((regkey *)key);
	return ERROR_SUCCESS;
}
