/*
 * Starts the game client from the game folder with four positional arguments. It keeps the Process
 * of each launch so that KillGameProcess can later end exactly those clients, including their
 * child processes. KillGameProcess then disposes them and empties the list.
 */
using System.Diagnostics;
using System.IO;

namespace BeltaTro.Launcher.Services;

/// <summary>
/// Starts and stops the game client (NostaleClientX.exe in the game folder).
/// </summary>
public class GameLauncherService
{
    private const string ClientFileName = "NostaleClientX.exe";
    /// <summary>
    /// The list grows with each successful launch until KillGameProcess clears it.
    /// </summary>
    private readonly List<Process> _processes = new();

    /// <summary>
    /// Starts the client with the play token, account name, language id and account id as arguments.
    /// </summary>
    public (bool success, string message) LaunchGame(string gamePath, string playToken, string accountName, int languageId, long accountId)
    {
        var clientPath = Path.Combine(gamePath, ClientFileName);
        // Checking first gives a readable message instead of an exception from Process.Start.
        if (!File.Exists(clientPath))
            return (false, $"{ClientFileName} not found in {gamePath}");

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = clientPath,
                WorkingDirectory = gamePath,
                UseShellExecute = false
            };
            // ArgumentList quotes each entry on its own, so a name with spaces still arrives as
            // one argument. The order is play token, account name, language id, account id.
            startInfo.ArgumentList.Add(playToken);
            startInfo.ArgumentList.Add(accountName);
            startInfo.ArgumentList.Add(languageId.ToString());
            startInfo.ArgumentList.Add(accountId.ToString());

            // Process.Start returns null when no new process was started.
            var process = Process.Start(startInfo);
            if (process == null)
                return (false, "The game client did not start");

            _processes.Add(process);
            return (true, "Game started");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to start the game: {ex.Message}");
        }
    }

    /// <summary>
    /// Ends the game clients this launcher started that still run.
    /// </summary>
    public void KillGameProcess()
    {
        foreach (var process in _processes)
        {
            try
            {
                // Kill(true) ends the whole process tree. Errors, such as a process exiting
                // between the check and the kill, are swallowed so the rest are still handled and
                // every Process is disposed.
                if (!process.HasExited) process.Kill(true);
            }
            catch (Exception) { }
            process.Dispose();
        }
        _processes.Clear();
    }
}
