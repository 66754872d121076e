using System.Security;
using Dorlatix.Core;
using Microsoft.Win32;

namespace Dorlatix.App.Services;

/// <summary>
/// Makes <c>dorlatix://</c> links start this copy of the app. An install for every user registers the
/// scheme for the machine; otherwise the app registers it for the user, pointing at itself. A user's
/// registration overrides the machine's, so one left behind by an older copy is removed.
/// </summary>
public static class ProtocolRegistration
{
    private const string Command = @"Software\Classes\" + DeepLink.Scheme + @"\shell\open\command";

    /// <summary>Registers or clears the user's registration as <see cref="Decide"/> says; where there is no registry, nothing.</summary>
    public static void EnsureRegistered(string executable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        var expected = $"\"{executable}\" \"%1\"";
        try
        {
            string? machine, user;
            using (var key = Registry.LocalMachine.OpenSubKey(Command))
            {
                machine = key?.GetValue(null) as string;
            }
            using (var key = Registry.CurrentUser.OpenSubKey(Command))
            {
                user = key?.GetValue(null) as string;
            }
            switch (Decide(machine, user, expected))
            {
                case ProtocolAction.RegisterForUser:
                    using (var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + DeepLink.Scheme))
                    {
                        scheme.SetValue(null, "URL:Dorlatix");
                        scheme.SetValue("URL Protocol", string.Empty);
                    }
                    using (var key = Registry.CurrentUser.CreateSubKey(Command))
                    {
                        key.SetValue(null, expected);
                    }
                    Log.Info("dorlatix:// registered for this user");
                    break;
                case ProtocolAction.RemoveStaleUser:
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + DeepLink.Scheme, throwOnMissingSubKey: false);
                    Log.Info("dorlatix:// left to the machine's registration");
                    break;
            }
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warn($"could not register dorlatix://: {error.Message}");
        }
    }

    /// <summary>
    /// What to do with the user's registration, given the machine's and the user's commands and the one
    /// that starts this copy.
    /// </summary>
    internal static ProtocolAction Decide(string? machine, string? user, string expected)
    {
        if (Same(machine, expected))
        {
            return user is null ? ProtocolAction.None : ProtocolAction.RemoveStaleUser;
        }
        return Same(user, expected) ? ProtocolAction.None : ProtocolAction.RegisterForUser;
    }

    private static bool Same(string? command, string expected) => string.Equals(command, expected, StringComparison.OrdinalIgnoreCase);
}
