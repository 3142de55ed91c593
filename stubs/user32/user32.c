/*
 * Stand-in for the Windows API's user32.dll on Linux: Mono loads it as libuser32.so from beside
 * the assemblies. AllowSetForegroundWindow only reports the process id it was given.
 */
#include <stdio.h>

int AllowSetForegroundWindow(int dwProcessId)
{
    printf("AllowSetForegroundWindow %d\n", dwProcessId);
    fflush(stdout);
    return 1;
}
