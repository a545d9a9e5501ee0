/* Stand-in for the two Windows calls MemoryOptimizer makes (kernel32 GlobalMemoryStatusEx and
 * psapi EmptyWorkingSet), mapped to this library for Mono by <dllmap> in src/App.config.
 * GlobalMemoryStatusEx reads the real figures from Linux's /proc/meminfo. EmptyWorkingSet has no
 * Linux counterpart for another process's working set: it only reports success. */
#include <stdio.h>
#include <string.h>
#include <stdint.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static uint64_t field(const char *text, const char *name)
{
    const char *p = strstr(text, name);
    unsigned long long kb = 0;
    if (p) sscanf(p + strlen(name), " %llu", &kb);
    return (uint64_t)kb * 1024;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char buf[8192];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || !m) { if (f) fclose(f); return 0; }
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    m->ullTotalPhys = field(buf, "MemTotal:");
    m->ullAvailPhys = field(buf, "MemAvailable:");
    /* The commit limit and what is committed stand for Windows' page-file figures. */
    m->ullTotalPageFile = field(buf, "CommitLimit:");
    uint64_t committed = field(buf, "Committed_AS:");
    m->ullAvailPageFile = m->ullTotalPageFile > committed ? m->ullTotalPageFile - committed : 0;
    m->ullTotalVirtual = field(buf, "VmallocTotal:");
    m->ullAvailVirtual = m->ullTotalVirtual;
    m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
    return m->ullTotalPhys > 0;
}

int EmptyWorkingSet(void *process)
{
    (void)process;
    return 1;
}
