/*
 * Stand-in for Windows' user32.dll under Mono on Linux, built as libuser32.so beside DalriNo.dll.
 * This process has no top-level window here, so EnumWindows enumerates none and returns TRUE,
 * and no other user32 or kernel32 function is reached.
 */
typedef int (*WndEnumProc)(void *hwnd, unsigned int lParam);

int EnumWindows(WndEnumProc lpEnumFunc, unsigned int lParam)
{
    (void)lpEnumFunc;
    (void)lParam;
    return 1;
}
