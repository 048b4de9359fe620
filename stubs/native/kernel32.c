/* Stand-in for kernel32.dll: VirtualQuery, the one call the mod makes (SafeMemory.IsReadable).
   Answers from /proc/self/maps: the region that holds the address, joined with the regions of the
   same protection that touch it, as Windows reports one region per run of like pages. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    uintptr_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

#define MEM_COMMIT 0x1000
#define MEM_PRIVATE 0x20000

static uint32_t protect_of(const char *p)
{
    int r = p[0] == 'r', w = p[1] == 'w', x = p[2] == 'x';
    if (x) return r ? (w ? 0x40 : 0x20) : 0x10;
    if (r) return w ? 0x04 : 0x02;
    return 0x01;
}

size_t VirtualQuery(uintptr_t address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    if (length < sizeof *info) return 0;
    FILE *maps = fopen("/proc/self/maps", "r");
    if (!maps) return 0;
    char line[512], perms[8];
    uintptr_t start, end, runStart = 0, runEnd = 0;
    uint32_t runProt = 0;
    int found = 0;
    while (fgets(line, sizeof line, maps)) {
        if (sscanf(line, "%lx-%lx %7s", &start, &end, perms) != 3) continue;
        uint32_t prot = protect_of(perms);
        if (start == runEnd && prot == runProt) runEnd = end;
        else if (found) break;
        else { runStart = start; runEnd = end; runProt = prot; }
        if (!found && address >= start && address < end) found = 1;
    }
    fclose(maps);
    if (!found) return 0;
    memset(info, 0, sizeof *info);
    info->BaseAddress = runStart;
    info->AllocationBase = runStart;
    info->AllocationProtect = runProt;
    info->RegionSize = runEnd - runStart;
    info->State = MEM_COMMIT;
    info->Protect = runProt;
    info->Type = MEM_PRIVATE;
    return sizeof *info;
}
