/*
 * Stand-in for user32.dll on machines without Windows: popup menus kept in memory. A handle is a
 * small number, so it fits the 32-bit menu handles the plug-in passes. The plug-in inserts
 * entries (InsertMenu, SetMenuDefaultItem); a host creates, reads back and destroys the menu
 * (CreatePopupMenu, GetMenuItemCount, GetMenuItemID, GetMenuString, GetMenuState, DestroyMenu).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MF_BYPOSITION 0x0400
#define MF_STATE (0x0001 | 0x0002 | 0x0008 | 0x0800) /* grayed, disabled, checked, separator */
#define MFS_DEFAULT 0x1000
#define MAX_MENUS 64
#define MAX_ITEMS 64

struct item {
	unsigned int id;
	unsigned int state;
	char *text;
};

struct menu {
	int used;
	int count;
	struct item items[MAX_ITEMS];
};

static struct menu menus[MAX_MENUS];

static struct menu *find(void *handle)
{
	uintptr_t n = (uintptr_t) handle;
	return n > 0 && n < MAX_MENUS && menus[n].used ? &menus[n] : NULL;
}

/* The index of an item given by position or by id, or -1. */
static int indexOf(struct menu *m, unsigned int item, unsigned int flags)
{
	int i;
	if (flags & MF_BYPOSITION)
		return item < (unsigned int) m->count ? (int) item : -1;
	for (i = 0; i < m->count; i++)
		if (m->items[i].id == item)
			return i;
	return -1;
}

void *CreatePopupMenu(void)
{
	uintptr_t n;
	for (n = 1; n < MAX_MENUS; n++)
		if (!menus[n].used) {
			menus[n].used = 1;
			menus[n].count = 0;
			return (void *) n;
		}
	return NULL;
}

int DestroyMenu(void *handle)
{
	struct menu *m = find(handle);
	int i;
	if (!m)
		return 0;
	for (i = 0; i < m->count; i++)
		free(m->items[i].text);
	m->used = 0;
	return 1;
}

int InsertMenu(void *handle, unsigned int position, unsigned int flags, uintptr_t id, const char *text)
{
	struct menu *m = find(handle);
	int at;
	if (!m || m->count == MAX_ITEMS)
		return 0;
	at = indexOf(m, position, flags);
	if (at < 0)
		at = m->count;
	memmove(&m->items[at + 1], &m->items[at], (m->count - at) * sizeof(struct item));
	m->items[at].id = (unsigned int) id;
	m->items[at].state = flags & MF_STATE;
	m->items[at].text = strdup(text ? text : "");
	m->count++;
	return 1;
}

int SetMenuDefaultItem(void *handle, unsigned int item, unsigned int byPosition)
{
	struct menu *m = find(handle);
	int i, at;
	if (!m)
		return 0;
	at = indexOf(m, item, byPosition ? MF_BYPOSITION : 0);
	for (i = 0; i < m->count; i++)
		m->items[i].state &= ~MFS_DEFAULT;
	if (at >= 0)
		m->items[at].state |= MFS_DEFAULT;
	return at >= 0 || item == (unsigned int) -1;
}

int GetMenuItemCount(void *handle)
{
	struct menu *m = find(handle);
	return m ? m->count : -1;
}

unsigned int GetMenuItemID(void *handle, int position)
{
	struct menu *m = find(handle);
	if (!m || position < 0 || position >= m->count)
		return (unsigned int) -1;
	return m->items[position].state & 0x0800 ? 0 : m->items[position].id;
}

int GetMenuString(void *handle, unsigned int item, char *buffer, int size, unsigned int flags)
{
	struct menu *m = find(handle);
	int at = m ? indexOf(m, item, flags) : -1;
	int n;
	if (at < 0)
		return 0;
	n = (int) strlen(m->items[at].text);
	if (buffer && size > 0) {
		if (n > size - 1)
			n = size - 1;
		memcpy(buffer, m->items[at].text, n);
		buffer[n] = 0;
	}
	return n;
}

unsigned int GetMenuState(void *handle, unsigned int item, unsigned int flags)
{
	struct menu *m = find(handle);
	int at = m ? indexOf(m, item, flags) : -1;
	return at < 0 ? (unsigned int) -1 : m->items[at].state;
}
