using System.IO;
using System.IO.Pipes;
using System.Windows;
using Microsoft.Win32;

namespace TimelapseStudio.Core;

/// <summary>
/// Launch arguments: a per-user registered URL scheme plus a single-instance pipe whose only payload is that argument.
/// </summary>
public static class Launch
{
    public const string Scheme = "timelapsestudio";
    private const string PipeName = "TimelapseStudio.Open.v1";

    /// <summary>
    /// Registers the per-user URL scheme so that it opens this executable.
    /// </summary>
    public static void RegisterScheme()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }

            using RegistryKey k = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{Scheme}");
            k.SetValue("", "URL:Timelapse Studio");
            // An empty "URL Protocol" value marks the key as a URL scheme handler.
            k.SetValue("URL Protocol", "");
            using RegistryKey icon = k.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exe}\",0");
            using RegistryKey cmd = k.CreateSubKey(@"shell\open\command");
            // %1 is quoted so an argument containing spaces arrives as one argument.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch { } // the scheme launch is a convenience; never let it surface as a fault
    }

    /// <summary>Accepts a bare project path and timelapsestudio:...?path=...; a scheme argument without a path yields null.</summary>
    public static string? ParseArgument(string? arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            return null;
        }

        // Shells may pass the argument still wrapped in quotes.
        arg = arg.Trim().Trim('"');
        if (arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
        {
            int i = arg.IndexOf("path=", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                return null;
            }

            // Skips "path=" (5 characters). Only the first occurrence in the whole argument
            // counts.
            string encoded = arg[(i + 5)..];
            int cut = encoded.IndexOf('&');
            if (cut >= 0)
            {
                encoded = encoded[..cut];
            }

            try
            {
                // '+' becomes a space before unescaping, so an encoded %2B still yields '+'.
                encoded = Uri.UnescapeDataString(encoded.Replace('+', ' '));
            }
            catch { }

            return string.IsNullOrWhiteSpace(encoded) ? null : encoded.TrimEnd('/', '\\');
        }

        // Anything else is taken as a path, trimmed and unquoted.
        return arg;
    }

    /// <summary>
    /// Hands our argument to an already-running instance. False when nobody listens.
    /// </summary>
    public static bool SendToRunning(string arg)
    {
        try
        {
            using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.Out);
            // Times out after 3 s, which the catch reports as false.
            pipe.Connect(3000);
            using StreamWriter w = new(pipe);
            // No framing: the server reads to end of stream, so disposing the pipe ends the
            // message.
            w.Write(arg);
            w.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Background accept loop, for the life of the process; never throws.</summary>
    public static void StartServer(Action<string> onArgument)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // One instance at a time; a fresh server is created for each connection.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server);
                    string text = await reader.ReadToEndAsync();
                    onArgument(text);
                }
                catch
                {
                    // Keeps a repeating failure, such as the name being held elsewhere or
                    // onArgument throwing, from spinning the loop.
                    await Task.Delay(500);
                }
            }
        });
    }
}
