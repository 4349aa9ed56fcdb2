/*
 * Preloads three CUDA runtime libraries from the application's folder on Windows, so later native
 * calls find them already in the process. Load runs once: it adds the folder to the DLL search
 * directories, then loads each library by full path in dependency order, writing failures to
 * standard error instead of throwing.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;

public class CudaLoader
{
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern int AddDllDirectory(string NewDirectory);

    [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
    static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPTStr)] string lpFileName);

    public static bool _isLoaded = false;

    public static void Load()
    {
        if (_isLoaded) return;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        // Add application DIRECTORY to search directories
        string? assemblyPath = Assembly.GetExecutingAssembly().Location;
        // If no directory name can be taken from the assembly location, the current working
        // directory is used.
        string appFolder = Path.GetDirectoryName(assemblyPath) ?? Directory.GetCurrentDirectory();
        AddDllDirectory(appFolder);

        // Load DLLs in dependency order: cudart64_12 first (0 local deps),
        // then cublasLt64_12, then cublas64_12 (depends on both).
        string[] cudaDlls = ["cudart64_12.dll", "cublasLt64_12.dll", "cublas64_12.dll"];

        foreach (string dllName in cudaDlls)
        {
            string fullPath = Path.Combine(appFolder, dllName);
            try
            {
                IntPtr result = LoadLibrary(fullPath);
                if (result == IntPtr.Zero)
                {
                    // The error code is read right after LoadLibrary because SetLastError = true
                    // makes the runtime capture it for that call.
                    int retval = Marshal.GetLastWin32Error();
                    Console.Error.WriteLine($"error loading {dllName}: {new Win32Exception(retval).Message}");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"exception loading {dllName}: {e.Message}");
            }
        }
        // This is set even when some loads failed, so later calls never retry.
        _isLoaded = true;
    }
}
