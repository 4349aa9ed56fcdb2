/*
 * Chooses the folder for downloaded models. It uses a shared per-machine folder when a test file
 * can be written there, and otherwise a relative ./Whisper folder. A non-empty configured
 * modelPath always wins. The chosen folder is created and printed during construction, so
 * constructing the object touches the file system.
 */
namespace Obratia.Llm;

public class ModelPaths
{
    /// <summary>
    /// Public and mutable, so a later assignment bypasses the directory creation done in the
    /// constructor.
    /// </summary>
    public string modelPath;
    public readonly string systemPath;

    public ModelPaths(Configuration? configuration)
    {
        // Determine a common-folder path that's writeable by any standard user
        // - Windows: ProgramData - common documents, settings, and config files for all users.
        // - macOS -  /Library/Application Support/ - Application-specific files and preferences.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            systemPath = "/Library/Application Support/net.obratia.stanza/Whisper";
        }
        else
        {
            systemPath = System.IO.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obratia", "Stanza", "Whisper");
        }

        // Determine which folder to use: the system folder or the current folder
        modelPath = systemPath;
        // The probe runs before the override check, so it creates the system folder even when a
        // configured path will replace it.
        if (!IsSystemPathWriteable())
        {
            // If not writeable, then as fallback use current folder.
            // This is a user-level folder, in a standard user's home folder, which
            // is invisible once an ultra-light app is deployed
            modelPath = "./Whisper";
        }
        if (!string.IsNullOrEmpty(configuration?.modelPath))
        {
            // If the client (Unified) specified a model path, use that override.
            modelPath = configuration.modelPath; 
        }
        // Does nothing if the folder exists. A relative ./Whisper resolves against the process's
        // current directory.
        Directory.CreateDirectory(modelPath);
        Console.WriteLine("model path: " + modelPath);
    }

    public bool IsSystemPathWriteable()
    {
        try
        {
            Directory.CreateDirectory(systemPath);
            // The 1 is the buffer size. DeleteOnClose removes the file when it is closed, so a
            // successful probe leaves nothing behind. Any exception means the folder counts as not
            // writeable.
            using var fs = File.Create(Path.Combine(systemPath, Path.GetRandomFileName()),
                1, FileOptions.DeleteOnClose);
            fs.Close();
            return true;
        }
        catch
        {
            return false; // lack of write access, mainly
        }
    }
}
