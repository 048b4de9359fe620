/* Stand-in for the game's executable and the native loader inside it. It holds an image the size
   of the game's in its first executable segment (so Process.MainModule covers every RVA the mod
   reads), hosts .NET to run the stand-in game (StandinGame.dll beside it), and does the loader's
   part when the game asks: writes MK11AccessKit_loader.log beside itself, loads the mod from
   MK11AccessKit/ into the default load context and calls its Init once. */
#include <dlfcn.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>
#include <nethost.h>
#include <hostfxr.h>
#include <coreclr_delegates.h>

#define IMAGE_SIZE 0x3800000
__asm__(".section .mk11img,\"ax\"\n.globl mk11_image\n.p2align 12\nmk11_image:\n.zero 0x3800000\n.text\n");
extern char mk11_image[];

static char dir[PATH_MAX];
static FILE *loaderLog;
static hostfxr_initialize_for_runtime_config_fn initConfig;
static hostfxr_get_runtime_delegate_fn getDelegate;
static hostfxr_close_fn closeHost;

static void say(const char *fmt, ...)
{
    va_list a;
    va_start(a, fmt);
    if (loaderLog) { vfprintf(loaderLog, fmt, a); fputc('\n', loaderLog); fflush(loaderLog); }
    va_end(a);
}

/* The loader's part, called once by the stand-in game when its window is up. */
int standin_loader_start(void)
{
    char path[PATH_MAX + 64];
    hostfxr_handle h = 0;
    load_assembly_fn loadAssembly = 0;
    get_function_pointer_fn getFunction = 0;
    component_entry_point_fn init = 0;
    snprintf(path, sizeof path, "%s/StandinGame.runtimeconfig.json", dir);
    int rc = initConfig(path, 0, &h);
    if (rc < 0 || !h) { say("runtime context failed 0x%x", rc); return rc; }
    rc = getDelegate(h, hdt_load_assembly, (void **)&loadAssembly);
    if (rc >= 0) rc = getDelegate(h, hdt_get_function_pointer, (void **)&getFunction);
    closeHost(h);
    if (rc < 0) { say("runtime delegates failed 0x%x", rc); return rc; }
    snprintf(path, sizeof path, "%s/MK11AccessKit/MK11AccessKit.dll", dir);
    if (access(path, R_OK) != 0) { say("mod not found: %s", path); return -1; }
    rc = loadAssembly(path, 0, 0);
    if (rc < 0) { say("load %s failed 0x%x", path, rc); return rc; }
    say("loaded %s", path);
    rc = getFunction("MK11AccessKit.Mod, MK11AccessKit", "Init", 0, 0, 0, (void **)&init);
    if (rc < 0 || !init) { say("Init not found 0x%x", rc); return rc; }
    rc = init(0, 0);
    say("Init returned %d", rc);
    return rc;
}

int main(int argc, char **argv)
{
    char exe[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (n <= 0) return 1;
    exe[n] = 0;
    strcpy(dir, exe);
    *strrchr(dir, '/') = 0;

    /* The mod's DllImports find the stand-in libraries beside this program through the search path. */
    const char *lp = getenv("LD_LIBRARY_PATH");
    if (!lp || strncmp(lp, dir, strlen(dir)) != 0) {
        char buf[PATH_MAX * 2];
        snprintf(buf, sizeof buf, "%s%s%s", dir, lp && *lp ? ":" : "", lp ? lp : "");
        setenv("LD_LIBRARY_PATH", buf, 1);
        execv(exe, argv);
        return 1;
    }

    char path[PATH_MAX + 64];
    snprintf(path, sizeof path, "%s/MK11AccessKit_loader.log", dir);
    loaderLog = fopen(path, "w");
    say("stand-in loader in %s", dir);

    if (mprotect(mk11_image, IMAGE_SIZE, PROT_READ | PROT_WRITE | PROT_EXEC) != 0) { say("mprotect failed"); return 1; }

    char fxr[PATH_MAX];
    size_t size = sizeof fxr;
    if (get_hostfxr_path(fxr, &size, 0) != 0) { say("no .NET runtime found"); return 1; }
    void *lib = dlopen(fxr, RTLD_NOW | RTLD_LOCAL);
    hostfxr_initialize_for_dotnet_command_line_fn initApp = dlsym(lib, "hostfxr_initialize_for_dotnet_command_line");
    hostfxr_run_app_fn run = dlsym(lib, "hostfxr_run_app");
    initConfig = dlsym(lib, "hostfxr_initialize_for_runtime_config");
    getDelegate = dlsym(lib, "hostfxr_get_runtime_delegate");
    closeHost = dlsym(lib, "hostfxr_close");

    snprintf(path, sizeof path, "%s/StandinGame.dll", dir);
    const char **args = calloc(argc + 1, sizeof *args);
    args[0] = path;
    for (int i = 1; i < argc; i++) args[i] = argv[i];
    hostfxr_handle app = 0;
    int rc = initApp(argc, args, 0, &app);
    if (rc < 0) { say("runtime start failed 0x%x", rc); return 1; }
    rc = run(app);
    closeHost(app);
    say("game exited %d", rc);
    return rc;
}
