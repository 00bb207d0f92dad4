using System.Diagnostics;

namespace EvraNix.Build.DotNet;

/// <summary>Runs the dotnet command line as a child process.</summary>
public class DotNetCli
{
    /// <summary>Error holds why a failed command failed, and is null when it succeeded.</summary>
    public record CommandResult(int ExitCode, string? Error)
    {
        public bool Success => ExitCode == 0;
    }

    /// <summary>
    /// Runs "dotnet restore" on the project. Cancelling kills the process tree and throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<CommandResult> RestoreAsync(string projectPath, CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add("restore");
        startInfo.ArgumentList.Add(projectPath);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start dotnet");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        var output = await stdout;
        var error = await stderr;
        if (process.ExitCode == 0)
            return new CommandResult(0, null);

        // dotnet writes restore errors to standard output, so that is read when stderr is empty.
        return new CommandResult(process.ExitCode, (string.IsNullOrWhiteSpace(error) ? output : error).Trim());
    }
}
