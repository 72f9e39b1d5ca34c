/* Stand-in for LiveKit's native FFI library (livekit_ffi), which cannot be had here. It exports
   the library's three entry points and hands each call to the stand-in room server in
   LiveKitStandIn.cs, which attaches itself through livekit_standin_attach before an AudioRoom
   loads this library. */
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>

typedef void (*livekit_callback)(const uint8_t *data, size_t length);

static void (*on_initialize)(livekit_callback callback);
static uint64_t (*on_request)(const uint8_t *data, size_t length, const uint8_t **response,
    size_t *response_length);
static uint8_t (*on_drop)(uint64_t handle);

void livekit_standin_attach(void *initialize, void *request, void *drop)
{
    on_initialize = initialize;
    on_request = request;
    on_drop = drop;
}

void livekit_ffi_initialize(livekit_callback callback, bool logs, const char *sdk,
    const char *version)
{
    on_initialize(callback);
}

uint64_t livekit_ffi_request(const uint8_t *data, size_t length, const uint8_t **response,
    size_t *response_length)
{
    return on_request(data, length, response, response_length);
}

bool livekit_ffi_drop_handle(uint64_t handle)
{
    return on_drop(handle) != 0;
}
