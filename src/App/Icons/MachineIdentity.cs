/*
 * Builds two identifiers for the current computer. Equipo joins the machine name, cut to 45
 * characters, with the aJI() separator and a short hash of a registry value and the Windows user's
 * SID, so it differs per user. Maquina is a longer hash of the registry value alone, and
 * LicenseGate sends it with each permit refresh. Both are computed on first read and cached in
 * static fields, and registry or identity failures are swallowed so the getters do not throw.
 * MatchesLocalMachine compares an identity string against the bare machine name.
 */
namespace App.Icons;

internal static class MachineIdentity
{
    /// <summary>
    /// Cache for Equipo; null until the first read, after which the same string is returned for the
    /// life of the process.
    /// </summary>
    private static string _equipo;

    /// <summary>
    /// Cache for Maquina, filled on first read even when the registry read fails.
    /// </summary>
    private static string _maquina;

    public static string Equipo
    {
        get
        {
            if (global::App.Icons.MachineIdentity._equipo != null)
            {
                return global::App.Icons.MachineIdentity._equipo;
            }
            // A 50-character machine name keeps its first 45 characters before the separator and
            // suffix are appended.
            string text = global::System.Environment.MachineName;
            if (global::System.Linq.Enumerable.Count<char>((global::System.Collections.Generic.IEnumerable<char>)text) > 45)
            {
                text = text.Substring(0, 45);
            }
            // The assignment caches and returns the value in one step; the suffix from
            // ComputeUserSuffix makes the result vary between Windows users on the same computer.
            return global::App.Icons.MachineIdentity._equipo = text + global::Resources.Messages.aJI() + global::App.Icons.MachineIdentity.ComputeUserSuffix();
        }
    }

    public static string Maquina
    {
        get
        {
            if (global::App.Icons.MachineIdentity._maquina != null)
            {
                return global::App.Icons.MachineIdentity._maquina;
            }
            // Starts from the bu() value, so a missing key or failed read still leaves a string to
            // test below.
            string text = global::Resources.Messages.bu();
            try
            {
                using (global::Microsoft.Win32.RegistryKey obj = global::Microsoft.Win32.RegistryKey.OpenBaseKey(global::Microsoft.Win32.RegistryHive.LocalMachine, global::Microsoft.Win32.RegistryView.Registry64))
                {
                    using (global::Microsoft.Win32.RegistryKey registryKey = obj.OpenSubKey(global::Resources.Messages.aJi()))
                    {
                        // Uses the 64-bit registry view so a 32-bit process reads the same value
                        // as a 64-bit one. Trimming and lowercasing keep padding or case changes
                        // from altering the hash.
                        text = (registryKey?.GetValue(global::Resources.Messages.aJJ()) as string ?? global::Resources.Messages.bu()).Trim().ToLowerInvariant();
                    }
                }
            }
            catch (global::System.Exception)
            {
            }
            // When nothing was read, the bu() value is cached instead of a hash, so callers can
            // test Length to skip sending it.
            if (text.Length == 0)
            {
                return global::App.Icons.MachineIdentity._maquina = global::Resources.Messages.bu();
            }
            global::System.Security.Cryptography.SHA256 sHA = global::System.Security.Cryptography.SHA256.Create();
            try
            {
                // The value is hashed after the aJj() prefix. Only the first 16 of the 32 SHA-256
                // bytes are kept, each formatted with ahH().
                byte[] array = sHA.ComputeHash(global::System.Text.Encoding.UTF8.GetBytes(global::Resources.Messages.aJj() + text));
                global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(32);
                for (int i = 0; i < 16; i++)
                {
                    stringBuilder.Append(array[i].ToString(global::Resources.Messages.ahH()));
                }
                return global::App.Icons.MachineIdentity._maquina = stringBuilder.ToString();
            }
            finally
            {
                if (sHA != null)
                {
                    ((global::System.IDisposable)sHA).Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when the argument contains no aJI() separator and equals the machine name
    /// cut to 60 characters, ignoring case. The argument must not be null, because IndexOf is
    /// called on it directly.
    /// </summary>
    public static bool MatchesLocalMachine(string equipo)
    {
        if (equipo.IndexOf(global::Resources.Messages.aJI(), global::System.StringComparison.Ordinal) < 0)
        {
            return string.Equals(equipo, (global::System.Environment.MachineName.Length > 60) ? global::System.Environment.MachineName.Substring(0, 60) : global::System.Environment.MachineName, global::System.StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Builds the per-user part of Equipo from the same registry value as Maquina, here neither
    /// trimmed nor lowercased, plus the current user's SID.
    /// </summary>
    private static string ComputeUserSuffix()
    {
        string text = global::Resources.Messages.bu();
        string text2 = global::Resources.Messages.bu();
        try
        {
            using (global::Microsoft.Win32.RegistryKey obj = global::Microsoft.Win32.RegistryKey.OpenBaseKey(global::Microsoft.Win32.RegistryHive.LocalMachine, global::Microsoft.Win32.RegistryView.Registry64))
            {
                using (global::Microsoft.Win32.RegistryKey registryKey = obj.OpenSubKey(global::Resources.Messages.aJi()))
                {
                    text = registryKey?.GetValue(global::Resources.Messages.aJJ()) as string ?? global::Resources.Messages.bu();
                }
            }
        }
        catch (global::System.Exception)
        {
        }
        try
        {
            // Any failure to get the SID leaves the default value in text2.
            text2 = global::System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? global::Resources.Messages.bu();
        }
        catch (global::System.Exception)
        {
        }
        // The user name is used only when both reads produced nothing, so the hash input still
        // depends on the user.
        if (text.Length == 0 && text2.Length == 0)
        {
            text2 = global::System.Environment.UserName;
        }
        global::System.Security.Cryptography.SHA256 sHA = global::System.Security.Cryptography.SHA256.Create();
        try
        {
            // The two parts are hashed with the aJK() prefix and nK() between them. The first 5
            // bytes are formatted with ahH() to form the suffix.
            byte[] array = sHA.ComputeHash(global::System.Text.Encoding.UTF8.GetBytes(global::Resources.Messages.aJK() + text + global::Resources.Messages.nK() + text2));
            global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(10);
            for (int i = 0; i < 5; i++)
            {
                stringBuilder.Append(array[i].ToString(global::Resources.Messages.ahH()));
            }
            return stringBuilder.ToString();
        }
        finally
        {
            if (sHA != null)
            {
                ((global::System.IDisposable)sHA).Dispose();
            }
        }
    }
}
