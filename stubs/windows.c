/* Stand-in for Windows' shell32.dll and user32.dll, built into libshell32.so and libuser32.so for Mono:
   the two functions the launcher imports, each succeeding and doing nothing. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }
void *SendMessage(void *window, unsigned message, void *wParam, void *lParam) { return 0; }
