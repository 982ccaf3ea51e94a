/*
 * Converts between WinRT buffers, byte arrays and lowercase hex text, so that GATT values can be
 * handled as plain bytes.
 */
using System;
using Windows.Storage.Streams;

namespace Tallera.HuionBle;

static class Bytes
{
    public static byte[] From( IBuffer buffer )
    {
        var bytes = new byte[buffer.Length];
        using var reader = DataReader.FromBuffer( buffer );
        reader.ReadBytes( bytes );
        return bytes;
    }

    public static IBuffer ToBuffer( byte[] bytes )
    {
        using var writer = new DataWriter();
        writer.WriteBytes( bytes );
        return writer.DetachBuffer();
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase, so { 0xAB, 0x01 } becomes "ab01".
    /// </summary>
    public static string ToHex( byte[] bytes ) => Convert.ToHexString( bytes ).ToLowerInvariant();

    public static bool TryParseHex( string? hex, out byte[] bytes )
    {
        bytes = [];
        // On null, odd-length or non-hex input, bytes stays an empty array and false is returned.
        if ( hex is null || hex.Length % 2 != 0 )
            return false;

        try
        {
            bytes = Convert.FromHexString( hex );
            return true;
        }
        catch ( FormatException )
        {
            return false;
        }
    }
}
