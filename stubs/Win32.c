/*
 * Stand-in for the Windows host's kernel32 and advapi32 off Windows: only the four functions that
 * src/PrivateAcl.cs calls, working on the real files and folders. An object's security descriptor
 * is kept in its extended attribute user.ntsd, self-relative: the 20-byte header, then the DACL.
 * A failure leaves its Windows error code in errno, where Mono takes the last error from.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <libgen.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>

#define NAME "user.ntsd"

struct info {
    uint32_t attributes, times[6], volume, size_high, size_low, links, index_high, index_low;
};

/* Sets the Windows code for an errno value and returns FALSE. */
static int fail(int e)
{
    errno = e == EPERM || e == EACCES ? 5 : e == ENOTDIR ? 3 : e;
    return 0;
}

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template)
{
    char utf8[4096], *in = (char *)path, *out = utf8;
    size_t n = 0, left = sizeof utf8 - 1;
    while (path[n]) n++;
    n *= 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &n, &out, &left);
    iconv_close(cd);
    *out = 0;
    /* FILE_FLAG_OPEN_REPARSE_POINT opens a symbolic link itself, which only O_PATH can do. */
    int nofollow = flags & 0x00200000 ? O_NOFOLLOW : 0;
    int fd = open(utf8, O_RDONLY | nofollow);
    if (fd < 0 && errno == ELOOP && nofollow) fd = open(utf8, O_PATH | O_NOFOLLOW);
    if (fd < 0) {
        struct stat st;
        /* A missing folder on the way is ERROR_PATH_NOT_FOUND, not ERROR_FILE_NOT_FOUND. */
        if (errno == ENOENT && stat(dirname(utf8), &st) != 0) errno = ENOTDIR;
        fail(errno);
        return -1;
    }
    return fd;
}

int GetFileInformationByHandle(intptr_t file, struct info *info)
{
    struct stat st;
    if (fstat((int)file, &st) != 0) return fail(errno);
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(st.st_mode) ? 0x10 : S_ISLNK(st.st_mode) ? 0x400 : 0x80;
    info->volume = (uint32_t)st.st_dev;
    info->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    info->size_low = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->index_low = (uint32_t)st.st_ino;
    return 1;
}

int GetKernelObjectSecurity(intptr_t file, uint32_t part, uint8_t *buffer, uint32_t size, uint32_t *needed)
{
    uint8_t sd[20 + 65535];
    ssize_t n = fgetxattr((int)file, NAME, sd, sizeof sd);
    if (n < 0 && errno != ENODATA) return fail(errno);
    if (n < 0) {
        /* Nothing stored: a descriptor with no DACL, as Windows gives for an unrestricted object. */
        memset(sd, 0, 20);
        sd[0] = 1;
        sd[3] = 0x80;
        n = 20;
    }
    *needed = (uint32_t)n;
    if (size < (uint32_t)n) return fail(122);
    memcpy(buffer, sd, (size_t)n);
    return 1;
}

int SetKernelObjectSecurity(intptr_t file, uint32_t part, const uint8_t *given)
{
    /* Revision 1; control SE_SELF_RELATIVE | SE_DACL_PRESENT; the DACL right after the header. */
    uint8_t sd[20 + 65535] = { 1, 0, 0x04, 0x80, [16] = 20 };
    uint32_t control = given[2] | given[3] << 8, dacl;
    memcpy(&dacl, given + 16, 4);
    if (!(control & 0x0004) || dacl == 0)
        return fremovexattr((int)file, NAME) == 0 || errno == ENODATA ? 1 : fail(errno);
    /* PROTECTED_ or UNPROTECTED_DACL_SECURITY_INFORMATION overrides the given SE_DACL_PROTECTED. */
    if (part & 0x80000000 || (!(part & 0x20000000) && control & 0x1000)) sd[3] |= 0x10;
    size_t length = given[dacl + 2] | given[dacl + 3] << 8;
    memcpy(sd + 20, given + dacl, length);
    return fsetxattr((int)file, NAME, sd, 20 + length, 0) == 0 ? 1 : fail(errno);
}
