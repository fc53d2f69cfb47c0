/*
 * Stand-in for the three functions of Windows' user32.dll that the add-in and the stand-in Office
 * host call, for Mono on Linux, where there is no user32. It keeps the foreground window as a
 * plain value: the host sets it to its main window with SetForegroundWindow, as Windows does when
 * Office comes to the front, and GetForegroundWindow hands it back to the add-in, which owns its
 * dialogs with it. TalbeRa.OfficeAddin.dll.config maps user32.dll to this library.
 */
#include <stdint.h>

static intptr_t primeiro_plano;

intptr_t GetForegroundWindow(void) { return primeiro_plano; }

int SetForegroundWindow(intptr_t janela) { primeiro_plano = janela; return janela != 0; }

int AllowSetForegroundWindow(int processo) { (void)processo; return 1; }
