/* Stand-in for kernel32's SetDllDirectoryW, which Setup.exe calls before the window loads
   WebView2Loader.dll; there is no such loader here, so it only answers success. */
int SetDllDirectoryW(const void *path) { (void)path; return 1; }
