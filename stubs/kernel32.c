/* Stand-in for the one kernel32.dll function that setup calls and Mono lacks: GetConsoleWindow.
   Returns NULL, no console window, as for a Windows GUI process started from Explorer.
   Built with gcc -shared -fPIC and loaded with LD_PRELOAD. */
void *GetConsoleWindow(void)
{
    return 0;
}
