/* Stand-in for the Windows shell32 and kernel32 functions that the program calls, for running
   under Mono where those DLLs do not exist. Each function reports success and does nothing else. */
#include <stdint.h>

int SetCurrentProcessExplicitAppUserModelID(const void *appId) { return 0; }

void SHChangeNotify(uint32_t eventId, uint32_t flags, intptr_t item1, intptr_t item2) { }

int AttachConsole(uint32_t processId) { return 1; }
