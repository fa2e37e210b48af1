/*
 * Stand-in for shell32.dll on machines without Windows. SHFileOperation does FO_DELETE: with
 * FOF_ALLOWUNDO it moves each file or folder to the desktop's trash ($XDG_DATA_HOME/Trash, by
 * default ~/.local/share/Trash, with the .trashinfo file the freedesktop.org trash keeps), without
 * it deletes it. ShellExecuteEx knows the verb "properties": the shell's properties dialog belongs
 * to the host, so it prints the file's path, size and last write time. Backslashes in paths are
 * read as slashes.
 */
#define _XOPEN_SOURCE 700
#include <errno.h>
#include <ftw.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define FO_DELETE 0x0003
#define FOF_ALLOWUNDO 0x0040

typedef struct {
	void *hwnd;
	unsigned int wFunc;
	const char *pFrom;
	const char *pTo;
	unsigned short fFlags;
	int fAnyOperationsAborted;
	void *hNameMappings;
	const char *lpszProgressTitle;
} SHFILEOPSTRUCT;

typedef struct {
	int cbSize;
	unsigned int fMask;
	void *hwnd;
	const char *lpVerb;
	const char *lpFile;
	const char *lpParameters;
	const char *lpDirectory;
	int nShow;
	void *hInstApp;
	void *lpIDList;
	const char *lpClass;
	void *hkeyClass;
	unsigned int dwHotKey;
	void *hIcon;
	void *hProcess;
} SHELLEXECUTEINFO;

static char *unixPath(const char *path)
{
	char *copy = strdup(path), *p;
	for (p = copy; *p; p++)
		if (*p == '\\')
			*p = '/';
	/* A trailing slash would make the folder's name empty. */
	while (p > copy + 1 && p[-1] == '/')
		*--p = 0;
	return copy;
}

static void makeDirs(char *path)
{
	char *p;
	for (p = path + 1; *p; p++)
		if (*p == '/') {
			*p = 0;
			mkdir(path, 0700);
			*p = '/';
		}
	mkdir(path, 0700);
}

static int removeEntry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
	return remove(path);
}

static int moveToTrash(const char *path)
{
	char trash[4096], target[4096], info[4096], stamp[32], *name, *copy = strdup(path);
	const char *data = getenv("XDG_DATA_HOME");
	time_t now = time(NULL);
	FILE *file;
	int n = 1, result;

	if (data && *data)
		snprintf(trash, sizeof trash, "%s/Trash", data);
	else
		snprintf(trash, sizeof trash, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "");
	snprintf(target, sizeof target, "%s/files", trash);
	makeDirs(target);
	snprintf(target, sizeof target, "%s/info", trash);
	makeDirs(target);
	name = basename(copy);
	/* An entry of the same name already in the trash keeps it: the new one gets a number. */
	snprintf(target, sizeof target, "%s/files/%s", trash, name);
	while (access(target, F_OK) == 0)
		snprintf(target, sizeof target, "%s/files/%s.%d", trash, name, ++n);
	snprintf(info, sizeof info, "%s/info/%s.trashinfo", trash, strrchr(target, '/') + 1);
	result = rename(path, target);
	if (result == 0 && (file = fopen(info, "w")) != NULL) {
		strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
		fprintf(file, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path, stamp);
		fclose(file);
	}
	free(copy);
	return result;
}

/* Returns 0 on success, else the error number of the first failure. */
int SHFileOperation(SHFILEOPSTRUCT *op)
{
	const char *from;
	char *path;
	int result = 0;

	if (op->wFunc != FO_DELETE)
		return EINVAL;
	/* pFrom holds the paths one after another, each ended by a null, the list by a second. */
	for (from = op->pFrom; result == 0 && *from; from += strlen(from) + 1) {
		path = unixPath(from);
		if (op->fFlags & FOF_ALLOWUNDO)
			result = moveToTrash(path);
		else
			result = nftw(path, removeEntry, 16, FTW_DEPTH | FTW_PHYS);
		if (result != 0)
			result = errno ? errno : 1;
		free(path);
	}
	op->fAnyOperationsAborted = result != 0;
	return result;
}

int ShellExecuteEx(SHELLEXECUTEINFO *info)
{
	struct stat st;
	char written[64], *path;
	int found;

	if (!info->lpVerb || strcmp(info->lpVerb, "properties") != 0 || !info->lpFile)
		return 0;
	path = unixPath(info->lpFile);
	found = stat(path, &st) == 0;
	if (found) {
		strftime(written, sizeof written, "%Y-%m-%d %H:%M:%S", localtime(&st.st_mtime));
		printf("%s\n%lld bytes\n%s\n", path, (long long) st.st_size, written);
		fflush(stdout);
	}
	free(path);
	return found;
}
