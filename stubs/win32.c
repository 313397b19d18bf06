/* Attrappe für user32.dll und dwmapi.dll, die es nur unter Windows gibt: die neun Funktionen, die
   Hauptfenster.cs einbindet, mit schlichten Antworten. Gebaut als libuser32.so und libdwmapi.so. */
#include <stdint.h>
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
int IsZoomed(intptr_t h) { return 0; }
int DwmSetWindowAttribute(intptr_t h, int attr, int *wert, int groesse) { return 0; }
int DwmExtendFrameIntoClientArea(intptr_t h, void *raender) { return 0; }
int ShowWindow(intptr_t h, int befehl) { return 1; }
int SetForegroundWindow(intptr_t h) { return 1; }
intptr_t GetForegroundWindow(void) { return 0; }
