/* Stand-in for rapi.dll and the Windows CE device behind it, for machines that have neither.
 * The device's storage is the local folder named by RAPI_DEVICE_ROOT; when that is unset or
 * not a folder, no device is connected. Built by the Makefile beside this file into rapi.dll.so,
 * found by the program through LD_LIBRARY_PATH. It serves only the six calls of src/Program.cs. */
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define E_FAIL 0x80004005u

typedef struct {
    int cbsize;
    void *heRapiInit;
    uint32_t hrRapiInit;
} RAPIINIT;

static const char *device_root(void) {
    const char *root = getenv("RAPI_DEVICE_ROOT");
    struct stat st;
    if (root == NULL || stat(root, &st) != 0 || !S_ISDIR(st.st_mode))
        return NULL;
    return root;
}

int CeRapiInit(void) {
    return device_root() ? 0 : (int)E_FAIL;
}

static pthread_t init_thread;
static int init_pending = 0;
static int init_event[2]; /* a pipe; its read end is the heRapiInit event, waited on by kernel32.c */

/* Like the device, this answers CeRapiInitEx some time after the call has returned. */
static void *answer_init(void *arg) {
    RAPIINIT *pRapiInit = arg;
    usleep(100000);
    pRapiInit->hrRapiInit = CeRapiInit();
    write(init_event[1], "", 1);
    return NULL;
}

int CeRapiUninit(void) {
    if (init_pending) {
        pthread_join(init_thread, NULL);
        close(init_event[0]);
        close(init_event[1]);
        init_pending = 0;
    }
    return 0;
}

void CeRapiInitEx(RAPIINIT *pRapiInit) {
    pipe(init_event);
    pRapiInit->heRapiInit = (void *)(intptr_t)init_event[0];
    init_pending = pthread_create(&init_thread, NULL, answer_init, pRapiInit) == 0;
}

int CeCloseHandle(void *hObject) {
    return close((int)(intptr_t)hObject) == 0;
}

void *CeCreateFile(const uint16_t *lpFileName, uint32_t dwDesiredAccess, int dwShareMode,
                   int lpSecurityAttributes, int dwCreationDisposition,
                   int dwFlagsAndAttributes, int hTemplateFile) {
    const char *root = device_root();
    if (root == NULL)
        return (void *)(intptr_t)-1;
    size_t units = 0;
    while (lpFileName[units])
        units++;
    size_t rootLen = strlen(root), inLeft = units * 2, outLeft = units * 3;
    char *path = malloc(rootLen + 1 + outLeft + 1);
    char *in = (char *)lpFileName, *out = path + rootLen + 1;
    memcpy(path, root, rootLen);
    path[rootLen] = '/';
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = '\0';
    for (char *c = path + rootLen + 1; *c; c++)
        if (*c == '\\')
            *c = '/';
    struct stat st;
    int fd = converted == (size_t)-1 ? -1 : open(path, O_RDONLY);
    if (fd >= 0 && (fstat(fd, &st) != 0 || S_ISDIR(st.st_mode))) {
        close(fd);
        fd = -1;
    }
    free(path);
    return (void *)(intptr_t)fd;
}

int CeReadFile(void *hFile, unsigned char *lpBuffer, int nNumberOfbytesToRead,
               int *lpNumberOfbytesRead, int lpOverlapped) {
    ssize_t n = read((int)(intptr_t)hFile, lpBuffer, nNumberOfbytesToRead);
    *lpNumberOfbytesRead = n > 0 ? (int)n : 0;
    return n >= 0;
}
