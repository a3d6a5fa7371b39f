/*
 * Creates a per-profile MSAL token cache backed by the macOS Keychain or Linux Secret Service, and
 * fails rather than keep tokens unencrypted. CreateAsync and GetCacheFilePath derive the same file
 * name from the encoded profile key, so both point to one cache per profile.
 */
using System.Runtime.InteropServices;
using Microsoft.Identity.Client.Extensions.Msal;

namespace QuaveLio.Cli.Auth;

internal static class TokenCacheStorage
{
    private const string CacheFileName = "pelvora-cli.msal.cache";

    private const string KeyringSchemaName = "com.quavelio.cli.tokencache";
    private const string KeyringCollection = "default";

    private const string KeychainServiceName = "QuaveLio.Cli";
    private const string KeychainAccountName = "MSALCache";
    public static async Task<MsalCacheHelper> CreateAsync(string profileKey)
    {
        var cacheDir = ProfilePaths.CacheDirectory;
        // Ensures the cache directory exists before the helper is built over it; this does nothing
        // if the directory is already there.
        Directory.CreateDirectory(cacheDir);

        // The encoded key suffixes both the file name and the Keychain account, keeping profiles
        // apart; the raw key appears only in the keyring label and attributes.
        var safeKey = ProfileStore.EncodeSlug(profileKey);
        var builder = new StorageCreationPropertiesBuilder(
                $"{CacheFileName}.{safeKey}",
                cacheDir)
            .WithMacKeyChain(KeychainServiceName, $"{KeychainAccountName}.{safeKey}")
            .WithLinuxKeyring(
                KeyringSchemaName,
                KeyringCollection,
                $"QuaveLio CLI token cache ({profileKey})",
                new KeyValuePair<string, string>("Version", "1"),
                new KeyValuePair<string, string>("Profile", profileKey));

        var helper = await MsalCacheHelper
            .CreateAsync(builder.Build())
            .ConfigureAwait(false);

        // Refuse to fall back to unencrypted storage. If neither Keychain (macOS)
        // nor libsecret (Linux) are available we want to fail loudly instead of
        // writing the access token in plaintext to disk.
        try
        {
            helper.VerifyPersistence();
        }
        catch (MsalCachePersistenceException ex)
        {
            throw new InvalidOperationException(BuildPersistenceErrorMessage(), ex);
        }

        return helper;
    }

    public static string GetCacheFilePath(string profileKey)
    {
        var cacheDir = ProfilePaths.CacheDirectory;
        var safeKey = ProfileStore.EncodeSlug(profileKey);
        // Must build the same name as CreateAsync, or it would point at a different file than the
        // one the cache uses.
        return Path.Combine(cacheDir, $"{CacheFileName}.{safeKey}");
    }

    private static string BuildPersistenceErrorMessage()
    {
        // Only Linux gets setup hints; every other platform receives the generic message.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "Secure token storage is unavailable: this Linux session has no working Secret Service (libsecret) backend. "
                + "Install gnome-keyring (or kwallet) and ensure a session bus is running, then retry. "
                + "The CLI refuses to fall back to a plaintext cache.";
        }

        return "Secure token storage is unavailable on this system. The CLI refuses to fall back to a plaintext cache.";
    }
}
