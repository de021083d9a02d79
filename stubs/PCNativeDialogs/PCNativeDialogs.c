/*
 * Stand-in for the PCNativeDialogs native plug-in (the Windows open file, folder, save file, save video and colour
 * dialogs; see README). No window here: each dialog answers with what the host queued for it. The environment
 * variable PCNATIVEDIALOGS_ANSWERS names a text file (UTF-8) of answers, one line a dialog, taken from the top:
 *   open file:   paths separated by '|'        folder, save file: a path
 *   save video:  a path, optionally TAB and the quality title (else the quality the caller selected)
 *   colour:      the colour as hexadecimal (0xAARRGGBB as the caller reads it)
 * An empty line, or no answer left, is the user cancelling. Strings cross as UTF-16 (the callers' CharSet.Unicode);
 * bool arguments as 32-bit ints, as Mono marshals them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef uint16_t wchar16;
typedef void (*LogDelegate)(const wchar16 *message);
typedef void (*ItemSelectedDelegate)(int count, wchar16 **paths, int state);
typedef void (*FolderSelectedDelegate)(int state, const wchar16 *path);
typedef void (*ItemSaveSelectedDelegate)(int state, const wchar16 *path);
typedef void (*VideoSelectedDelegate)(int state, const wchar16 *path, const wchar16 *quality);
typedef void (*ColorSelectedDelegate)(int approved, int color);

static LogDelegate logCallback;

/* UTF-8 to a new UTF-16 string */
static wchar16 *to16(const char *s)
{
	size_t n = strlen(s), o = 0;
	wchar16 *r = malloc((n + 1) * 2 * sizeof(wchar16));
	const unsigned char *p = (const unsigned char *)s;
	while (*p) {
		uint32_t c = *p++;
		if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
		else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
		else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
		if (c >= 0x10000) { c -= 0x10000; r[o++] = 0xD800 | (c >> 10); r[o++] = 0xDC00 | (c & 0x3FF); }
		else r[o++] = (wchar16)c;
	}
	r[o] = 0;
	return r;
}

/* UTF-16 to a new UTF-8 string (for the log) */
static char *to8(const wchar16 *s)
{
	size_t n = 0, o = 0;
	while (s && s[n]) n++;
	char *r = malloc(n * 4 + 1);
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00); }
		if (c < 0x80) r[o++] = c;
		else if (c < 0x800) { r[o++] = 0xC0 | (c >> 6); r[o++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { r[o++] = 0xE0 | (c >> 12); r[o++] = 0x80 | ((c >> 6) & 63); r[o++] = 0x80 | (c & 63); }
		else { r[o++] = 0xF0 | (c >> 18); r[o++] = 0x80 | ((c >> 12) & 63); r[o++] = 0x80 | ((c >> 6) & 63); r[o++] = 0x80 | (c & 63); }
	}
	r[o] = 0;
	return r;
}

static void logf8(const char *what, const char *answer)
{
	if (!logCallback)
		return;
	char *line = malloc(strlen(what) + strlen(answer) + 32);
	sprintf(line, "PCNativeDialogs %s: '%s'", what, answer);
	wchar16 *w = to16(line);
	logCallback(w);
	free(w);
	free(line);
}

/* Takes the first line of the answers file (a new string, without its line end); NULL when none is queued. */
static char *nextAnswer(const char *dialog)
{
	const char *file = getenv("PCNATIVEDIALOGS_ANSWERS");
	if (!file || !*file)
		return NULL;
	FILE *f = fopen(file, "rb");
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	fseek(f, 0, SEEK_SET);
	char *all = malloc(size + 1);
	size_t got = fread(all, 1, size, f);
	all[got] = 0;
	fclose(f);
	if (got == 0) { free(all); return NULL; }
	char *end = strchr(all, '\n');
	char *rest = end ? end + 1 : all + got;
	size_t len = end ? (size_t)(end - all) : got;
	if (len > 0 && all[len - 1] == '\r') len--;
	char *answer = malloc(len + 1);
	memcpy(answer, all, len);
	answer[len] = 0;
	f = fopen(file, "wb");
	if (f) { fwrite(rest, 1, strlen(rest), f); fclose(f); }
	free(all);
	logf8(dialog, answer);
	return answer;
}

void SetLogCallback(LogDelegate callback)
{
	logCallback = callback;
}

void _openSelectFileDialog(ItemSelectedDelegate callback, wchar16 **filterNames, wchar16 **filterValues, int filterCount, int allowMultiSelect, const wchar16 *parentWindowName)
{
	char *answer = nextAnswer("open file");
	if (!answer || !*answer) { free(answer); callback(0, NULL, 0); return; }
	int count = 1;
	for (char *p = answer; *p; p++) if (*p == '|') count++;
	if (!allowMultiSelect) count = 1;
	wchar16 **paths = calloc(count, sizeof(wchar16 *));
	char *save = NULL, *tok = strtok_r(answer, "|", &save);
	int n = 0;
	while (tok && n < count) { paths[n++] = to16(tok); tok = strtok_r(NULL, "|", &save); }
	callback(n, paths, n > 0);
	for (int i = 0; i < n; i++) free(paths[i]);
	free(paths);
	free(answer);
}

void _openSelectFolderDialog(FolderSelectedDelegate callback, const wchar16 *parentWindowName, const wchar16 *defaultFolder)
{
	char *answer = nextAnswer("folder");
	wchar16 *path = to16(answer ? answer : "");
	callback(answer && *answer, path);
	free(path);
	free(answer);
}

void _openSaveFileDialog(ItemSaveSelectedDelegate callback, const wchar16 *tempName, const wchar16 *filter, const wchar16 *defaultExtension, const wchar16 *parentWindowName)
{
	char *answer = nextAnswer("save file");
	wchar16 *path = to16(answer ? answer : "");
	callback(answer && *answer, path);
	free(path);
	free(answer);
}

void _openSaveVideoDialog(VideoSelectedDelegate callback, const wchar16 *tempName, const wchar16 *filter, int selectedQualityID, const wchar16 *parentWindowName, const wchar16 *selectedExtension, wchar16 **quality, int qualityCount)
{
	char *answer = nextAnswer("save video");
	char *tab = answer ? strchr(answer, '\t') : NULL;
	if (tab) *tab++ = 0;
	char *chosen = tab ? strdup(tab) : (selectedQualityID >= 0 && selectedQualityID < qualityCount ? to8(quality[selectedQualityID]) : strdup(""));
	wchar16 *path = to16(answer ? answer : ""), *q = to16(chosen);
	callback(answer && *answer, path, q);
	free(path);
	free(q);
	free(chosen);
	free(answer);
}

void _openSystemColorPicker(ColorSelectedDelegate callback, const wchar16 *parentWindowName)
{
	char *answer = nextAnswer("colour");
	int ok = answer && *answer;
	callback(ok, ok ? (int)strtoul(answer, NULL, 16) : 0);
	free(answer);
}
