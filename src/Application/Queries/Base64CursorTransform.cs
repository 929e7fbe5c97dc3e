/*
 * Turns paging cursors into opaque strings by Base64-encoding their UTF-8 text, and back again. A
 * long is first written as invariant-culture digits, and DecodeLong parses with NumberStyles.None,
 * so it accepts plain digits only, with no sign or whitespace. Example: 42 becomes "42", then
 * "NDI=".
 */
using System;
using System.Globalization;
using System.Text;

namespace Ixdalin.OSSSO.Application.Queries
{
    internal class Base64CursorTransform : ICursorTransform
    {
        public string EncodeString(string cursorObject) 
        {
            var bytes = Encoding.UTF8.GetBytes(cursorObject);
            return Convert.ToBase64String(bytes);
        }

        public string DecodeString(string cursorValue) 
        {
            var bytes = Convert.FromBase64String(cursorValue);
            return Encoding.UTF8.GetString(bytes);
        }

        public string EncodeLong(long cursorObject)
        {
            var cursorString = cursorObject.ToString(CultureInfo.InvariantCulture);
            return EncodeString(cursorString);
        }
        
        public long DecodeLong(string cursorValue)
        {
            var cursorString = DecodeString(cursorValue);
            return long.Parse(cursorString, NumberStyles.None);
        }
    }
}
