/* Stand-in for Windows' user32.dll, built as libuser32.so for Mono.
   Game.Init looks for the engine's window with FindWindow; the stand-in engine
   opens no window, so there is none to find. */
#include <stddef.h>

void *FindWindow(const char *className, const char *windowName)
{
    return NULL;
}
