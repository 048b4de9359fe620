/* Stand-in for prism, the screen-reader library: only the functions SpeechManager calls. Its one
   backend speaks by printing each line to standard output as "SPEAK: <text>". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { uint8_t version; void *hwnd; } PrismConfig;
typedef struct { PrismConfig config; } PrismContext;

static const char backendName[] = "stand-in (standard output)";
static int backend;

PrismConfig prism_config_init(void)
{
    PrismConfig config = { 1, 0 };
    return config;
}

void *prism_init(const PrismConfig *config)
{
    if (!config || config->version != 1) return 0;
    PrismContext *context = malloc(sizeof *context);
    if (context) context->config = *config;
    return context;
}

void *prism_registry_acquire_best(void *context) { return context ? &backend : 0; }

const char *prism_backend_name(void *b) { return b == &backend ? backendName : 0; }

int prism_backend_speak(void *b, const char *text, _Bool interrupt)
{
    if (b != &backend || !text) return 0;
    printf("SPEAK: %s\n", text);
    fflush(stdout);
    return 1;
}
