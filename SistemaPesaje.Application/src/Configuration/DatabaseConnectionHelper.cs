/*
 * Converts database connection settings between structured fields and a connection string, and
 * protects passwords with Windows DPAPI through direct crypt32 calls. The fields are server,
 * database, authentication, user, protected password and certificate trust. Normalize works in
 * either direction: when server and database are both set, it rebuilds the string from the fields.
 * Otherwise it parses an existing string into the fields and protects any plain password found.
 * CreateSettings builds an entry from entered values, CreatePersistable gives a copy without the
 * connection string for saving, and GetPlainPassword reads the password back. Protection uses
 * fixed entropy and the default user scope, so protected text is tied to the Windows account that
 * produced it.
 */
using System.Data.Common;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Configuration;

public static class DatabaseConnectionHelper
{
    /// <summary>
    /// CRYPTPROTECT_UI_FORBIDDEN: the DPAPI calls fail instead of showing any prompt.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x01;
    /// <summary>
    /// Passed to both protect and unprotect; changing it makes every stored password undecodable,
    /// which UnprotectPassword turns into an empty password.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SistemaPesaje.Database");

    /// <summary>
    /// Mutates and returns the given instance. Structured fields take priority: when Server and
    /// DatabaseName are both non-blank, any existing ConnectionString is discarded and rebuilt.
    /// </summary>
    public static DatabaseSettings Normalize(DatabaseSettings? settings)
    {
        var normalized = settings ?? new DatabaseSettings();
        if (HasStructuredConfiguration(normalized))
        {
            // An undecodable EncryptedPassword gives an empty Password in the rebuilt string
            // rather than an exception.
            normalized.ConnectionString = BuildConnectionString(
                normalized.Server,
                normalized.DatabaseName,
                normalized.UseWindowsAuthentication,
                normalized.UserName,
                UnprotectPassword(normalized.EncryptedPassword),
                normalized.TrustServerCertificate);

            return normalized;
        }

        // With neither fields nor a string, the settings come back unchanged.
        if (string.IsNullOrWhiteSpace(normalized.ConnectionString))
        {
            return normalized;
        }

        // DbConnectionStringBuilder matches keys case-insensitively, so the aliases below match
        // regardless of case; a value missing under every alias becomes an empty string.
        var builder = new DbConnectionStringBuilder
        {
            ConnectionString = normalized.ConnectionString
        };

        normalized.Server = GetString(builder, "Server", "Data Source");
        normalized.DatabaseName = GetString(builder, "Database", "Initial Catalog");
        // The first of these two keys that is present decides, accepting true, yes or SSPI as
        // true; with both absent the result is false.
        normalized.UseWindowsAuthentication = GetBoolean(builder, "Integrated Security", "Trusted_Connection");
        normalized.UserName = GetString(builder, "User ID", "UID", "User");
        // Absent or unrecognized values count as true here.
        normalized.TrustServerCertificate = GetBoolean(builder, "TrustServerCertificate", true);

        var plainPassword = GetString(builder, "Password", "PWD");
        // A plain password in the string is protected only when no protected password is stored
        // yet; an existing EncryptedPassword is kept even if the two differ.
        if (!string.IsNullOrWhiteSpace(plainPassword) && string.IsNullOrWhiteSpace(normalized.EncryptedPassword))
        {
            normalized.EncryptedPassword = ProtectPassword(plainPassword);
        }

        return normalized;
    }

    /// <summary>
    /// Trims the inputs; with Windows authentication the user name is cleared and no password is
    /// stored. The connection string is built from the plain password, while EncryptedPassword
    /// keeps only its protected form.
    /// </summary>
    public static DatabaseSettings CreateSettings(
        string connectionName,
        string server,
        string databaseName,
        bool useWindowsAuthentication,
        string userName,
        string password,
        bool trustServerCertificate)
    {
        server = server?.Trim() ?? "";
        databaseName = databaseName?.Trim() ?? "";
        userName = useWindowsAuthentication ? "" : userName?.Trim() ?? "";
        password ??= "";

        return new DatabaseSettings
        {
            ConnectionName = connectionName?.Trim() ?? "",
            ConnectionString = BuildConnectionString(server, databaseName, useWindowsAuthentication, userName, password, trustServerCertificate),
            Server = server,
            DatabaseName = databaseName,
            UseWindowsAuthentication = useWindowsAuthentication,
            UserName = userName,
            EncryptedPassword = useWindowsAuthentication ? "" : ProtectPassword(password),
            TrustServerCertificate = trustServerCertificate
        };
    }

    /// <summary>
    /// Copies every field except ConnectionString, which is left empty; Normalize rebuilds it from
    /// the fields on the next load when server and database are set.
    /// </summary>
    public static DatabaseSettings CreatePersistable(DatabaseSettings settings)
    {
        return new DatabaseSettings
        {
            ConnectionName = settings.ConnectionName,
            ConnectionString = "",
            Server = settings.Server,
            DatabaseName = settings.DatabaseName,
            UseWindowsAuthentication = settings.UseWindowsAuthentication,
            UserName = settings.UserName,
            EncryptedPassword = settings.EncryptedPassword,
            TrustServerCertificate = settings.TrustServerCertificate
        };
    }

    /// <summary>
    /// Returns empty for null settings, a blank stored value, or one that fails to decode or
    /// unprotect.
    /// </summary>
    public static string GetPlainPassword(DatabaseSettings? settings)
    {
        return settings is null ? "" : UnprotectPassword(settings.EncryptedPassword);
    }

    private static bool HasStructuredConfiguration(DatabaseSettings settings)
    {
        return !string.IsNullOrWhiteSpace(settings.Server) && !string.IsNullOrWhiteSpace(settings.DatabaseName);
    }

    /// <summary>
    /// With Windows authentication the string carries Trusted_Connection and no credentials;
    /// otherwise it carries User ID and Password. TrustServerCertificate is always included, and an
    /// extra semicolon is appended after the builder output.
    /// </summary>
    private static string BuildConnectionString(
        string server,
        string databaseName,
        bool useWindowsAuthentication,
        string userName,
        string password,
        bool trustServerCertificate)
    {
        var builder = new DbConnectionStringBuilder();
        builder["Server"] = server ?? "";
        builder["Database"] = databaseName ?? "";

        if (useWindowsAuthentication)
        {
            builder["Trusted_Connection"] = "True";
        }
        else
        {
            builder["User ID"] = userName ?? "";
            builder["Password"] = password ?? "";
        }

        // bool.ToString gives True or False, which TryParseBoolean reads back when the string is
        // parsed again.
        builder["TrustServerCertificate"] = trustServerCertificate.ToString();
        return builder.ConnectionString + ";";
    }

    private static string ProtectPassword(string password)
    {
        // Blank or whitespace-only passwords are stored as empty text rather than protected, so
        // they read back as empty.
        if (string.IsNullOrWhiteSpace(password))
        {
            return "";
        }

        var encryptedBytes = ProtectWithWindowsDpapi(Encoding.UTF8.GetBytes(password));
        return Convert.ToBase64String(encryptedBytes);
    }

    private static string UnprotectPassword(string encryptedPassword)
    {
        if (string.IsNullOrWhiteSpace(encryptedPassword))
        {
            return "";
        }

        // Any failure is swallowed and gives an empty password, such as invalid Base64 or data
        // protected under another account or with other entropy.
        try
        {
            var bytes = UnprotectWithWindowsDpapi(Convert.FromBase64String(encryptedPassword));
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the value of the first alias present, in the order given, as text; if none is
    /// present the result is empty.
    /// </summary>
    private static string GetString(DbConnectionStringBuilder builder, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (builder.TryGetValue(key, out var value) && value is not null)
            {
                return value.ToString() ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// Reads a single key, falling back to the default when the key is absent or its value is blank
    /// or unrecognized.
    /// </summary>
    private static bool GetBoolean(DbConnectionStringBuilder builder, string key, bool defaultValue)
    {
        if (!builder.TryGetValue(key, out var value) || value is null)
        {
            return defaultValue;
        }

        return TryParseBoolean(value.ToString(), defaultValue);
    }

    /// <summary>
    /// The first alias present decides even if a later alias holds a different value; blank or
    /// unrecognized text counts as false.
    /// </summary>
    private static bool GetBoolean(DbConnectionStringBuilder builder, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (builder.TryGetValue(key, out var value) && value is not null)
            {
                return TryParseBoolean(value.ToString(), false);
            }
        }

        return false;
    }

    /// <summary>
    /// True and false parse in any case, SSPI and Yes give true, and No gives false; anything else,
    /// including blank, gives the default, so sspi yields true and 1 yields the default.
    /// </summary>
    private static bool TryParseBoolean(string? value, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        if (bool.TryParse(value, out var parsed))
        {
            return parsed;
        }

        if (string.Equals(value, "SSPI", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, "Yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, "No", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return defaultValue;
    }

    /// <summary>
    /// Copies the inputs into unmanaged memory and frees them in finally; the output buffer comes
    /// from Windows and is released by ToArrayAndFree.
    /// </summary>
    private static byte[] ProtectWithWindowsDpapi(byte[] plainBytes)
    {
        var plainBlob = DataBlob.FromBytes(plainBytes);
        var entropyBlob = DataBlob.FromBytes(Entropy);

        try
        {
            // A false return raises Win32Exception with the last Windows error; ProtectPassword
            // does not catch it, so creating or normalizing settings with a password can throw.
            if (!CryptProtectData(ref plainBlob, null, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out var outBlob))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return outBlob.ToArrayAndFree();
        }
        finally
        {
            plainBlob.Free();
            entropyBlob.Free();
        }
    }

    /// <summary>
    /// Same steps as protection in reverse; its exceptions are caught by UnprotectPassword.
    /// </summary>
    private static byte[] UnprotectWithWindowsDpapi(byte[] encryptedBytes)
    {
        var encryptedBlob = DataBlob.FromBytes(encryptedBytes);
        var entropyBlob = DataBlob.FromBytes(Entropy);

        try
        {
            if (!CryptUnprotectData(ref encryptedBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out var outBlob))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return outBlob.ToArrayAndFree();
        }
        finally
        {
            encryptedBlob.Free();
            entropyBlob.Free();
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn,
        string? dataDescr,
        ref DataBlob optionalEntropy,
        IntPtr reserved,
        IntPtr promptStruct,
        int flags,
        out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn,
        IntPtr dataDescr,
        ref DataBlob optionalEntropy,
        IntPtr reserved,
        IntPtr promptStruct,
        int flags,
        out DataBlob dataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr handle);

    /// <summary>
    /// Matches the Windows DATA_BLOB layout, a byte count followed by a pointer, so field order
    /// must stay as is.
    /// </summary>
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;

        /// <summary>
        /// An empty array gives a zeroed blob with no allocation, so Free has nothing to release.
        /// </summary>
        public static DataBlob FromBytes(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return default;
            }

            var ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);

            return new DataBlob
            {
                cbData = bytes.Length,
                pbData = ptr
            };
        }

        /// <summary>
        /// Called on the buffers DPAPI returns, which are released with LocalFree rather than
        /// FreeHGlobal; an empty or null buffer gives an empty array.
        /// </summary>
        public byte[] ToArrayAndFree()
        {
            if (pbData == IntPtr.Zero || cbData <= 0)
            {
                return Array.Empty<byte>();
            }

            var bytes = new byte[cbData];
            Marshal.Copy(pbData, bytes, 0, cbData);
            LocalFree(pbData);
            pbData = IntPtr.Zero;
            cbData = 0;
            return bytes;
        }

        /// <summary>
        /// Releases memory from FromBytes with FreeHGlobal; clearing the pointer makes a second
        /// call do nothing.
        /// </summary>
        public void Free()
        {
            if (pbData == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeHGlobal(pbData);
            pbData = IntPtr.Zero;
            cbData = 0;
        }
    }
}
