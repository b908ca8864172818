/*
 * Wraps an ASP.NET Core data protector that encrypts and decrypts strings and byte arrays. The
 * constructor builds a provider whose key ring lives in the environment's key directory and is
 * scoped to the product name. On Windows the keys themselves are also encrypted with DPAPI, and
 * KeyEncryptionEnabled records that. All four public methods reject null, blank or empty input
 * before delegating to the protector.
 */
using FolderMonitor.Configuration;
using FolderMonitor.Platform;
using Microsoft.AspNetCore.DataProtection;
using System.Runtime.InteropServices;

namespace FolderMonitor.Data.Protection;

/// <summary>Utility to facilitate data encryption / decryption.</summary>
public class DataProtectionTransform : IDataProtectionTransform
{
    private readonly IDataProtector _protector;

    public DataProtectionTransform(
        ILocalEnvironment environment)
    {
        if (environment == null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        // KeyPath is assigned inline as the provider is created. KeyEncryptionEnabled is set
        // inside the setup delegate, so it becomes true only when that delegate reaches the DPAPI
        // call.
        var dataProtection = DataProtectionProvider.Create(new DirectoryInfo(KeyPath = environment.KeyPath), builder =>
        {
            // The application name isolates keys and payloads, so changing ProductName leaves
            // previously protected values unreadable.
            builder.SetApplicationName(ConfigurationConstants.ProductName);

            // This is only applicable to Windows, as the DPAPI (Windows Core crypto functionality) is used
            if (environment.Platform != OSPlatform.Windows)
            {
                return;
            }

            // Passing true protects keys to the local machine, so any account on that machine can
            // decrypt them, not only the current user.
            _ = builder.ProtectKeysWithDpapi(true);

            KeyEncryptionEnabled = true;
        });

        // The purpose string is ApplicationName, and a protector created with a different purpose
        // cannot unprotect these payloads.
        _protector = dataProtection.CreateProtector(ConfigurationConstants.ApplicationName);
    }

    public string KeyPath { get; }

    public bool KeyEncryptionEnabled { get; private set; }

    public string Unprotect(
        string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(value));
        }

        // The protector throws if the payload was not produced with a matching key and purpose.
        return _protector.Unprotect(value);
    }

    public string Protect(
        string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(value));
        }

        return _protector.Protect(value);
    }

    public byte[] Unprotect(
        byte[] value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (value.Length == 0)
        {
            throw new ArgumentException("Value cannot be an empty collection.", nameof(value));
        }

        return _protector.Unprotect(value);
    }

    public byte[] Protect(
        byte[] value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (value.Length == 0)
        {
            throw new ArgumentException("Value cannot be an empty collection.", nameof(value));
        }

        return _protector.Protect(value);
    }
}
