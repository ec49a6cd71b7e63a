using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Latch.Core.Discovery;

namespace Latch.Platforms.Spo;

/// <summary>
/// Reads the identity a OneDrive placeholder carries, through the Cloud Files API,
/// without hydrating it.
/// </summary>
/// <remarks>
/// The standard placeholder info holds a 4-byte file-identity length at offset 56
/// and then the identity bytes.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class CloudFilesPlaceholder : IPlaceholderIdentityReader
{
    // CF_PLACEHOLDER_INFO_STANDARD info class, and the CreateFile flags needed
    // to open a cloud-file placeholder without hydrating it.
    private const int CF_PLACEHOLDER_INFO_STANDARD = 1;
    private const uint FILE_READ_ATTRIBUTES = 0x0080;
    private const uint FILE_SHARE_ALL = 0x07;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// Required to open a directory handle at all, since every path passed here is a folder.
    /// </summary>
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    /// <summary>
    /// Without this flag, opening a dehydrated placeholder could trigger a download from the cloud;
    /// the identity is read from the placeholder as it stands.
    /// </summary>
    private const uint FILE_FLAG_OPEN_NO_RECALL = 0x00100000;

    [DllImport("cldapi.dll", SetLastError = false)]
    private static extern int CfGetPlaceholderInfo(
        nint fileHandle,
        int infoClass,
        byte[] infoBuffer,
        uint infoBufferLength,
        out uint returnedLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFileW(
        string fileName,
        uint access,
        uint share,
        nint security,
        uint creationDisposition,
        uint flags,
        nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public string? ReadResourceId(string folderPath)
    {
        var handle = CreateFileW(
            folderPath,
            FILE_READ_ATTRIBUTES,
            FILE_SHARE_ALL,
            System.IntPtr.Zero,
            OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_NO_RECALL,
            System.IntPtr.Zero);

        // An invalid handle means the folder is gone, locked or unreadable; the caller treats null
        // as "no identity" rather than failing.
        if (handle == new System.IntPtr(-1))
        {
            return null;
        }

        try
        {
            // The identity follows a fixed 60-byte header, so 4096 bytes leaves room for
            // identities up to 4036 bytes; a larger one makes the call fail and the folder reads
            // as having no identity.
            var buffer = new byte[4096];
            var result = CfGetPlaceholderInfo(handle, CF_PLACEHOLDER_INFO_STANDARD, buffer, (uint)buffer.Length, out var returned);
            // Fewer than 60 returned bytes cannot hold the header and the length field at offset
            // 56, so reading the length would be meaningless.
            if (result != 0 || returned < 60)
            {
                return null;
            }

            var identityLength = System.BitConverter.ToUInt32(buffer, 56);
            // The length is checked against the bytes actually returned, not the buffer size, so
            // stale zero bytes are never parsed; for example, returned 100 allows a length of at
            // most 40.
            if (identityLength == 0 || 60 + identityLength > returned)
            {
                return null;
            }

            return PlaceholderIdentity.ExtractResourceId(buffer.AsSpan(60, (int)identityLength));
        }
        finally
        {
            // The handle is closed on every path out, including an exception from
            // ExtractResourceId.
            CloseHandle(handle);
        }
    }
}
