// Stands in for the libmpv-2.dll the Windows build ships: Debian's libmpv2 (0.35) under the same exports.
// Its loadfile takes no playlist index, while PlayerService and MultiviewService pass one
// (`loadfile url replace -1 options`, the mpv 0.38+ form), so mpv_command drops that index here.
// Every other export is libmpv.so.2's own (this library is linked against it).
#include <stdlib.h>
#include <string.h>

typedef struct mpv_handle mpv_handle;
int mpv_command_ret(mpv_handle *ctx, const char **args, void *result);

static int is_index(const char *s)
{
    char *end;
    if (!s || !*s) return 0;
    strtol(s, &end, 10);
    return *end == 0;
}

int mpv_command(mpv_handle *ctx, const char **args)
{
    if (args[0] && strcmp(args[0], "loadfile") == 0 && args[1] && args[2] && is_index(args[3]))
    {
        const char *shorter[] = { args[0], args[1], args[2], args[4], NULL };
        return mpv_command_ret(ctx, shorter, NULL);
    }
    return mpv_command_ret(ctx, args, NULL);
}
