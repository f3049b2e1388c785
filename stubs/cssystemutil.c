/* Stand-in for the hardware helper cssystemutil.dll: reads this machine through sysconf and
   Linux's /sys. Each function is int f(void), cdecl, as RennetorMain calls it. */
#include <dirent.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int getNumberOfProcessors(void)
{
    return (int)sysconf(_SC_NPROCESSORS_ONLN);
}

/* Windows puts at most 64 logical processors in a group. */
int getNumberOfGroups(void)
{
    return (getNumberOfProcessors() + 63) / 64;
}

int isHyperThread(void)
{
    int active = 0;
    FILE *f = fopen("/sys/devices/system/cpu/smt/active", "r");
    if (f != NULL)
    {
        if (fscanf(f, "%d", &active) != 1)
        {
            active = 0;
        }
        fclose(f);
    }
    return active != 0;
}

int getNumberOfNUMANodes(void)
{
    int nodes = 0;
    DIR *dir = opendir("/sys/devices/system/node");
    if (dir != NULL)
    {
        struct dirent *entry;
        while ((entry = readdir(dir)) != NULL)
        {
            if (strncmp(entry->d_name, "node", 4) == 0 && entry->d_name[4] >= '0' && entry->d_name[4] <= '9')
            {
                nodes++;
            }
        }
        closedir(dir);
    }
    return nodes;
}
