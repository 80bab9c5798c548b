/*
 * Stand-in for Windows' user32 window-property table: SetProp, GetProp, RemoveProp and
 * EnumWindows, in the signatures that Win32 in src/clSedApi.cs declares.
 * The table is shared by every process of this machine: one file a window in
 * $TMPDIR/user32-window-props (else /tmp), named by the window handle, whose first line is
 * the pid of the process that owns the window and each further line "value name".
 * A window whose owner has ended no longer exists: it is skipped and its file removed.
 */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int (*EnumWindowsProc)(intptr_t hwnd, int lParam);

static void table_dir(char *buf, size_t size)
{
	const char *tmp = getenv("TMPDIR");
	snprintf(buf, size, "%s/user32-window-props", tmp && *tmp ? tmp : "/tmp");
	mkdir(buf, 0777);
	chmod(buf, 0777);
}

static void window_path(char *buf, size_t size, intptr_t hwnd)
{
	char dir[4096];
	table_dir(dir, sizeof dir);
	snprintf(buf, size, "%s/%lld", dir, (long long)hwnd);
}

/* Whether the process runs: it exists and is not a zombie waiting for its parent. */
static int running(long pid)
{
	char path[64], state = 0;
	snprintf(path, sizeof path, "/proc/%ld/stat", pid);
	FILE *f = fopen(path, "r");
	if (!f)
		return kill((pid_t)pid, 0) == 0 || errno == EPERM;
	if (fscanf(f, "%*d (%*[^)]) %c", &state) != 1)
		state = 0;
	fclose(f);
	return state != 'Z' && state != 'X';
}

/* Opens the window's file when its owner still runs; removes it when the owner has ended. */
static FILE *open_window(const char *path, long *owner)
{
	FILE *f = fopen(path, "r");
	if (!f)
		return NULL;
	if (fscanf(f, "%ld\n", owner) != 1 || !running(*owner))
	{
		fclose(f);
		unlink(path);
		return NULL;
	}
	return f;
}

/* Strips the newline from a "value name" line; whether it holds name, with its value. */
static int is_prop(char *line, const char *name, long long *value)
{
	int at;
	line[strcspn(line, "\n")] = 0;
	return sscanf(line, "%lld %n", value, &at) == 1 && strcmp(line + at, name) == 0;
}

/* Rewrites the window's properties without name, then with name = data when add is set. */
static intptr_t write_props(intptr_t hwnd, const char *name, int data, int add)
{
	char path[4200], tmp[4300], line[4096];
	long owner;
	long long value;
	intptr_t old = 0;
	window_path(path, sizeof path, hwnd);
	snprintf(tmp, sizeof tmp, "%s.%ld", path, (long)getpid());
	FILE *in = open_window(path, &owner);
	FILE *out = fopen(tmp, "w");
	if (!in)
		owner = (long)getpid();
	if (!out)
	{
		if (in)
			fclose(in);
		return 0;
	}
	fprintf(out, "%ld\n", owner);
	while (in && fgets(line, sizeof line, in))
	{
		if (is_prop(line, name, &value))
			old = (intptr_t)value;
		else if (*line)
			fprintf(out, "%s\n", line);
	}
	if (add)
		fprintf(out, "%d %s\n", data, name);
	if (in)
		fclose(in);
	fclose(out);
	chmod(tmp, 0666);
	rename(tmp, path);
	return add ? 1 : old;
}

int SetProp(intptr_t hwnd, const char *lpString, int hData)
{
	return (int)write_props(hwnd, lpString, hData, 1);
}

intptr_t RemoveProp(intptr_t hwnd, const char *lpString)
{
	return write_props(hwnd, lpString, 0, 0);
}

intptr_t GetProp(intptr_t hwnd, const char *lpString)
{
	char path[4200], line[4096];
	long owner;
	long long value = 0;
	window_path(path, sizeof path, hwnd);
	FILE *f = open_window(path, &owner);
	if (!f)
		return 0;
	while (fgets(line, sizeof line, f) && !is_prop(line, lpString, &value))
		value = 0;
	fclose(f);
	return (intptr_t)value;
}

int EnumWindows(EnumWindowsProc callback, int lParam)
{
	char dir[4096], path[4400], *end;
	long owner;
	table_dir(dir, sizeof dir);
	DIR *d = opendir(dir);
	struct dirent *e;
	if (!d)
		return 0;
	while ((e = readdir(d)) != NULL)
	{
		long long hwnd = strtoll(e->d_name, &end, 10);
		if (end == e->d_name || *end)
			continue;
		snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
		FILE *f = open_window(path, &owner);
		if (!f)
			continue;
		fclose(f);
		if (callback((intptr_t)hwnd, lParam) == 0)
			break;
	}
	closedir(d);
	return 1;
}
