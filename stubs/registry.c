/*
 * Stand-in for the Windows registry calls of Advapi32.dll that BaseRegistry and WxRegistry
 * (WxConnectionJob) make. Built as libAdvapi32.so (and libadvapi32.so, the other spelling those classes
 * use) for Mono on Linux, where the Windows registry does not exist.
 *
 * The registry lives in a folder: $CLICK_REGISTRY_DIR, or ~/.click/registry when unset. Each key
 * is a folder under the folder of its root (HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE, ...), and
 * each value a file in its key's folder holding the value's type as a decimal number, a newline,
 * then the value's bytes. So a shell can seed a string value with
 *   mkdir -p "$CLICK_REGISTRY_DIR/HKEY_LOCAL_MACHINE/Hardware/DeviceMap/SerialComm"
 *   printf '1\nCOM3' > "$CLICK_REGISTRY_DIR/HKEY_LOCAL_MACHINE/Hardware/DeviceMap/SerialComm/Serial0"
 * As on Windows, key and value names are found whatever their case, and empty parts of a key
 * path (a trailing backslash) are ignored. A value is read back with exactly the bytes it was
 * stored with, so a string stored without a terminating NUL comes back without one. Key handles
 * are pointer-sized, as HKEY is; the predefined roots arrive sign-extended and are known by their
 * low 32 bits.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS           0
#define ERROR_FILE_NOT_FOUND    2
#define ERROR_ACCESS_DENIED     5
#define ERROR_INVALID_HANDLE    6
#define ERROR_MORE_DATA         234
#define ERROR_NO_MORE_ITEMS     259
#define REG_SZ                  1
#define REG_CREATED_NEW_KEY     1
#define REG_OPENED_EXISTING_KEY 2

#define MAX_KEYS    256
#define FIRST_KEY   0x1000u

static char *open_keys[MAX_KEYS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *root_name(uint32_t hkey)
{
    switch (hkey) {
    case 0x80000000u: return "HKEY_CLASSES_ROOT";
    case 0x80000001u: return "HKEY_CURRENT_USER";
    case 0x80000002u: return "HKEY_LOCAL_MACHINE";
    case 0x80000003u: return "HKEY_USERS";
    case 0x80000004u: return "HKEY_PERFORMANCE_DATA";
    case 0x80000005u: return "HKEY_CURRENT_CONFIG";
    case 0x80000006u: return "HKEY_DYN_DATA";
    }
    return NULL;
}

static char *join(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    return path;
}

static void make_dirs(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy + 1; *p; p++)
        if (*p == '/') {
            *p = 0;
            mkdir(copy, 0755);
            *p = '/';
        }
    mkdir(copy, 0755);
    free(copy);
}

/* The folder of a key handle (a root or an open key), or NULL. Call with the lock held. */
static char *key_path(uint32_t hkey)
{
    const char *root = root_name(hkey);
    if (root) {
        const char *base = getenv("CLICK_REGISTRY_DIR");
        char *path, *home_base = NULL;
        if (!base || !*base) {
            const char *home = getenv("HOME");
            home_base = join(home ? home : "/tmp", ".click/registry");
            base = home_base;
        }
        path = join(base, root);
        free(home_base);
        return path;
    }
    if (hkey >= FIRST_KEY && hkey < FIRST_KEY + MAX_KEYS && open_keys[hkey - FIRST_KEY])
        return strdup(open_keys[hkey - FIRST_KEY]);
    return NULL;
}

/* The entry of dir whose name matches name whatever the case; want_dir picks folders or files. */
static char *find_entry(const char *dir, const char *name, int want_dir)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    char *found = NULL;
    if (!d)
        return NULL;
    while (!found && (e = readdir(d))) {
        struct stat st;
        char *path;
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..") || strcasecmp(e->d_name, name))
            continue;
        path = join(dir, e->d_name);
        if (stat(path, &st) == 0 && (S_ISDIR(st.st_mode) ? 1 : 0) == want_dir)
            found = path;
        else
            free(path);
    }
    closedir(d);
    return found;
}

/* The folder of subkey under hkey; with create, missing keys are made and *created tells. */
static char *resolve(uint32_t hkey, const char *subkey, int create, int *created)
{
    char *path = key_path(hkey);
    char *parts, *part, *save;
    if (!path)
        return NULL;
    if (create)
        make_dirs(path);
    parts = strdup(subkey ? subkey : "");
    for (part = strtok_r(parts, "\\", &save); part && path; part = strtok_r(NULL, "\\", &save)) {
        char *next = find_entry(path, part, 1);
        if (!next && create) {
            next = join(path, part);
            if (mkdir(next, 0755) == 0 && created)
                *created = 1;
        }
        free(path);
        path = next;
    }
    free(parts);
    return path;
}

static int new_handle(char *path, intptr_t *phkey)
{
    for (int i = 0; i < MAX_KEYS; i++)
        if (!open_keys[i]) {
            open_keys[i] = path;
            *phkey = FIRST_KEY + i;
            return ERROR_SUCCESS;
        }
    free(path);
    return ERROR_ACCESS_DENIED;
}

int RegOpenKeyEx(intptr_t hkey, const char *subkey, int options, int sam, intptr_t *phkey)
{
    int rc = ERROR_FILE_NOT_FOUND;
    pthread_mutex_lock(&lock);
    char *path = resolve(hkey, subkey, 0, NULL);
    if (path)
        rc = new_handle(path, phkey);
    pthread_mutex_unlock(&lock);
    return rc;
}

int RegCreateKeyEx(intptr_t hkey, const char *subkey, int reserved, char *key_class, int options,
                   int sam, void *security, intptr_t *phkey, uint32_t *disposition)
{
    int rc = ERROR_ACCESS_DENIED, created = 0;
    pthread_mutex_lock(&lock);
    char *path = resolve(hkey, subkey, 1, &created);
    if (path)
        rc = new_handle(path, phkey);
    if (rc == ERROR_SUCCESS && disposition)
        *disposition = created ? REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY;
    pthread_mutex_unlock(&lock);
    return rc;
}

int RegCloseKey(intptr_t handle)
{
    uint32_t hkey = (uint32_t)handle;
    int rc = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    if (root_name(hkey))
        rc = ERROR_SUCCESS;
    else if (hkey >= FIRST_KEY && hkey < FIRST_KEY + MAX_KEYS && open_keys[hkey - FIRST_KEY]) {
        free(open_keys[hkey - FIRST_KEY]);
        open_keys[hkey - FIRST_KEY] = NULL;
        rc = ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Lists the folders (want_dir) or files of dir in name order; returns the count. */
static int list_entries(const char *dir, int want_dir, char ***names)
{
    struct dirent **entries;
    int n = scandir(dir, &entries, NULL, alphasort), count = 0;
    *names = NULL;
    if (n < 0)
        return 0;
    *names = calloc(n + 1, sizeof(char *));
    for (int i = 0; i < n; i++) {
        struct stat st;
        char *path = join(dir, entries[i]->d_name);
        if (entries[i]->d_name[0] != '.' && stat(path, &st) == 0 && (S_ISDIR(st.st_mode) ? 1 : 0) == want_dir)
            (*names)[count++] = strdup(entries[i]->d_name);
        free(path);
        free(entries[i]);
    }
    free(entries);
    return count;
}

static void free_names(char **names, int count)
{
    for (int i = 0; i < count; i++)
        free(names[i]);
    free(names);
}

int RegDeleteKey(intptr_t hkey, const char *subkey)
{
    int rc = ERROR_FILE_NOT_FOUND;
    pthread_mutex_lock(&lock);
    char *path = resolve(hkey, subkey, 0, NULL);
    if (path) {
        char **names;
        int subkeys = list_entries(path, 1, &names), values;
        free_names(names, subkeys);
        rc = ERROR_ACCESS_DENIED;
        if (subkeys == 0 && subkey && *subkey) {
            values = list_entries(path, 0, &names);
            for (int i = 0; i < values; i++) {
                char *file = join(path, names[i]);
                unlink(file);
                free(file);
            }
            free_names(names, values);
            if (rmdir(path) == 0)
                rc = ERROR_SUCCESS;
        }
        free(path);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Reads a value file: its type and its bytes (malloc'd). Returns 0 when there is none. */
static int read_value(const char *file, int *type, unsigned char **data, int *size)
{
    FILE *f = fopen(file, "rb");
    long length;
    if (!f)
        return 0;
    if (fscanf(f, "%d", type) != 1 || fgetc(f) != '\n') {
        fclose(f);
        return 0;
    }
    long start = ftell(f);
    fseek(f, 0, SEEK_END);
    length = ftell(f) - start;
    fseek(f, start, SEEK_SET);
    *data = malloc(length + 1);
    *size = (int)fread(*data, 1, length, f);
    fclose(f);
    return 1;
}

int RegQueryValueEx(intptr_t hkey, const char *name, int reserved, int *type, unsigned char *data, int *cb)
{
    int rc = ERROR_INVALID_HANDLE, value_type = 0, size = 0;
    unsigned char *bytes = NULL;
    pthread_mutex_lock(&lock);
    char *path = key_path(hkey);
    if (path) {
        char *file = find_entry(path, name ? name : "", 0);
        rc = ERROR_FILE_NOT_FOUND;
        if (file && read_value(file, &value_type, &bytes, &size)) {
            if (type)
                *type = value_type;
            rc = ERROR_SUCCESS;
            if (data && *cb < size)
                rc = ERROR_MORE_DATA;
            else if (data)
                memcpy(data, bytes, size);
            *cb = size;
        }
        free(bytes);
        free(file);
        free(path);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int RegSetValueEx(intptr_t hkey, const char *name, uint32_t reserved, uint32_t type,
                  const unsigned char *data, uint32_t cb)
{
    int rc = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    char *path = key_path(hkey);
    if (path) {
        char *file = find_entry(path, name ? name : "", 0);
        FILE *f;
        if (!file)
            file = join(path, name ? name : "");
        rc = ERROR_ACCESS_DENIED;
        if ((f = fopen(file, "wb"))) {
            fprintf(f, "%u\n", type);
            if (cb)
                fwrite(data, 1, cb, f);
            fclose(f);
            rc = ERROR_SUCCESS;
        }
        free(file);
        free(path);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int RegDeleteValue(intptr_t hkey, const char *name)
{
    int rc = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    char *path = key_path(hkey);
    if (path) {
        char *file = find_entry(path, name ? name : "", 0);
        rc = (file && unlink(file) == 0) ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
        free(file);
        free(path);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* The index-th folder or file name of a key into name, whose room *length gives in chars. */
static int enum_entry(uint32_t hkey, int index, int want_dir, char *name, int *length, int *type)
{
    int rc = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    char *path = key_path(hkey);
    if (path) {
        char **names;
        int count = list_entries(path, want_dir, &names);
        rc = ERROR_NO_MORE_ITEMS;
        if (index >= 0 && index < count) {
            int needed = (int)strlen(names[index]);
            rc = ERROR_MORE_DATA;
            if (needed < *length) {
                strcpy(name, names[index]);
                *length = needed;
                rc = ERROR_SUCCESS;
                if (type) {
                    char *file = join(path, names[index]);
                    unsigned char *data = NULL;
                    int size;
                    if (!read_value(file, type, &data, &size))
                        *type = 0;
                    free(data);
                    free(file);
                }
            }
        }
        free_names(names, count);
        free(path);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int RegEnumKeyEx(intptr_t hkey, int index, char *name, int *length, int reserved, int key_class,
                 int class_length, int last_write_time)
{
    return enum_entry((uint32_t)hkey, index, 1, name, length, NULL);
}

int RegEnumValue(intptr_t hkey, int index, char *name, int *length, int reserved, int *type,
                 unsigned char data, int data_length)
{
    return enum_entry((uint32_t)hkey, index, 0, name, length, type);
}
