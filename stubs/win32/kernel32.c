/*
 * Stand-in for kernel32.dll on machines without Windows: GetPrivateProfileStringA, which reads
 * one key from a section of an INI file. Backslashes in the file's path are read as slashes.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
	char *end;
	while (isspace((unsigned char) *s))
		s++;
	end = s + strlen(s);
	while (end > s && isspace((unsigned char) end[-1]))
		*--end = 0;
	return s;
}

/* Copies value into buffer, cut to size - 1 characters; returns the characters copied. */
static unsigned int copy(const char *value, char *buffer, unsigned int size)
{
	size_t n = strlen(value);
	if (size == 0)
		return 0;
	if (n > size - 1)
		n = size - 1;
	memcpy(buffer, value, n);
	buffer[n] = 0;
	return (unsigned int) n;
}

unsigned int GetPrivateProfileStringA(const char *section, const char *key, const char *defaultValue,
	char *buffer, unsigned int size, const char *fileName)
{
	char line[4096];
	char *path = strdup(fileName ? fileName : "");
	char *p, *s, *eq, *end;
	int inSection = 0;
	FILE *file;

	for (p = path; *p; p++)
		if (*p == '\\')
			*p = '/';
	file = fopen(path, "r");
	free(path);
	while (file && fgets(line, sizeof line, file)) {
		s = trim(line);
		if (*s == '[') {
			end = strchr(s, ']');
			if (end) {
				*end = 0;
				inSection = strcasecmp(trim(s + 1), section) == 0;
			}
			continue;
		}
		eq = strchr(s, '=');
		if (!inSection || !eq || *s == ';')
			continue;
		*eq = 0;
		if (strcasecmp(trim(s), key) == 0) {
			s = trim(eq + 1);
			/* A value in double quotes is read without them. */
			end = s + strlen(s);
			if (end - s >= 2 && *s == '"' && end[-1] == '"') {
				end[-1] = 0;
				s++;
			}
			fclose(file);
			return copy(s, buffer, size);
		}
	}
	if (file)
		fclose(file);
	return copy(defaultValue ? defaultValue : "", buffer, size);
}
