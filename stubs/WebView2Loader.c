/*
 * Stand-in for the WebView2 runtime's loader (WebView2Loader.dll), which is a Windows DLL; the
 * runtime itself, a renderer, is not rebuilt here. Built as libWebView2Loader.so beside the client
 * so Mono resolves the package's DllImport, it exports only what the client's start reaches and
 * answers as the real loader does where no runtime is installed: HRESULT_FROM_WIN32
 * (ERROR_FILE_NOT_FOUND) with the version left null, so the package throws
 * WebView2RuntimeNotFoundException and the client's own download fallback runs.
 */
typedef unsigned short wchar16;

int GetAvailableCoreWebView2BrowserVersionString(const wchar16 *browserExecutableFolder, wchar16 **versionInfo) {
    (void)browserExecutableFolder;
    *versionInfo = 0;
    return (int)0x80070002;
}
