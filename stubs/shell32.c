/*
 * Stand-in for shell32.dll on Linux, built by build.sh into lib/libshell32.so; Mono loads it for
 * the project's [DllImport("shell32.dll")] declarations. The recycle bin is the desktop's own
 * trash, $XDG_DATA_HOME/Trash (default ~/.local/share/Trash), with its files/ and info/ folders.
 */
#define _XOPEN_SOURCE 500
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)

typedef struct { uint32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

static void trash_folder(char *buffer, size_t size, const char *child) {
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(buffer, size, "%s/Trash/%s", data, child);
    else snprintf(buffer, size, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", child);
}

static int64_t total_size;
static int add_size(const char *path, const struct stat *info, int flag, struct FTW *ftw) {
    if (flag == FTW_F) total_size += info->st_size;
    return 0;
}

static int remove_entry(const char *path, const struct stat *info, int flag, struct FTW *ftw) {
    /* The trash folders themselves stay; everything inside them goes. */
    return ftw->level == 0 ? 0 : remove(path);
}

/* Items are the entries directly in files/; the size counts every file below it. */
int32_t SHQueryRecycleBinW(const uint16_t *rootPath, SHQUERYRBINFO *info) {
    char folder[4096];
    trash_folder(folder, sizeof folder, "files");
    info->i64NumItems = 0;
    info->i64Size = 0;
    DIR *dir = opendir(folder);
    if (!dir) return S_OK;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL)
        if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, "..")) info->i64NumItems++;
    closedir(dir);
    total_size = 0;
    nftw(folder, add_size, 16, FTW_PHYS);
    info->i64Size = total_size;
    return S_OK;
}

int32_t SHEmptyRecycleBinW(void *window, const uint16_t *rootPath, uint32_t flags) {
    const char *children[] = { "files", "info" };
    int failed = 0;
    for (int i = 0; i < 2; i++) {
        char folder[4096];
        trash_folder(folder, sizeof folder, children[i]);
        DIR *dir = opendir(folder);
        if (!dir) continue;
        closedir(dir);
        if (nftw(folder, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0) failed = 1;
    }
    return failed ? E_FAIL : S_OK;
}
