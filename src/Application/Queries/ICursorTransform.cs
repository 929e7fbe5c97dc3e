/*
 * Contract for turning string or long cursor values into string tokens and decoding those tokens
 * back.
 */
namespace Ixdalin.OSSSO.Application.Queries
{
    public interface ICursorTransform
    {
        string EncodeString(string cursorObject);

        string DecodeString(string cursorValue);

        string EncodeLong(long cursorObject);

        long DecodeLong(string cursorValue);
    }
}
