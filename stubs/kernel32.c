/*
 * Stand-in for Windows' kernel32.dll, which Mono on Linux lacks. It holds only the two calls that
 * Program.RunCli makes. On Linux the process already writes to the terminal that started it, and
 * in UTF-8, so both report success. The csproj builds it to libkernel32.so beside the program on
 * non-Windows builds, and stubs/kernel32.exe.config maps kernel32.dll to it.
 */
int AttachConsole(int dwProcessId)
{
    return 1;
}

int SetConsoleOutputCP(unsigned int wCodePageID)
{
    return 1;
}
