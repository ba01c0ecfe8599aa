/*
 * Encodes JSON text as UTF-8 by converting its UTF-16 bytes, e.g. "é" becomes the two bytes C3 A9.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using qga.Commons;
using qga.Service.JsonSchemas;

namespace qga.Service.Utils
{
    public static class JsonUtils
    {
        public static byte[] ConvertJsonToByteArray(string jsonResponse)
        {
            return Encoding.Convert(
                Encoding.Unicode,
                Encoding.UTF8,
                Encoding.Unicode.GetBytes(jsonResponse));
        }
    }
}
