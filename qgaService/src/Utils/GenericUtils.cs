/*
 * Turns reply objects into the UTF-8 bytes that are sent back. CreateErrorResponse wraps a class
 * and a description in an ErrorResponse, and GetResponse serializes any object. Both pass the JSON
 * text through JsonUtils.ConvertJsonToByteArray.
 */
using System;
using Newtonsoft.Json;
using qga.Commons;
using qga.Service.JsonSchemas;

namespace qga.Service.Utils
{
    public static class GenericUtils
    {
        public static byte[] CreateErrorResponse(string Class, string description)
        {
            Logger.Verbose("Prepare error responce: class:{0}, desc:{1}", Class, description);
            var json = JsonConvert.SerializeObject(new ErrorResponse() { Error = new ErrorResponse.ErrorObject() { Class = Class, Desc = description } });
            Logger.Verbose("Json error text is: {0}", json);
            return JsonUtils.ConvertJsonToByteArray(json);
        }

        public static byte[] GetResponse(Object responseObject)
        {
            // Uses default serializer settings; a null object gives the JSON text null.
            var json = JsonConvert.SerializeObject(responseObject);
            return JsonUtils.ConvertJsonToByteArray(json);
        }
    }
}
