/*
 * Converts objects to and from UTF-8 JSON bytes with JavaScriptSerializer. Neither method throws:
 * any exception is logged and turned into a default result.
 */
using System;
using System.Web.Script.Serialization;
using Com.Evritra.Fox.Common;


namespace Com.Evritra.Fox.Common
{
	public class JsonSerializer
	{	
	    public static T DeserializeObject<T>(byte[] jsonContent) {
                // Declared outside the try so the catch can log the decoded text; it is still null
                // if decoding itself failed, e.g. on a null array.
                string str = null;
	        try {
	            JavaScriptSerializer serializer = new JavaScriptSerializer();
                str = System.Text.Encoding.UTF8.GetString(jsonContent);
                if (str != null)
                {
                    return serializer.Deserialize<T>(str);
                }
	        } catch (Exception e) {
                Logger.Instance.Error("JsonSerializer", e, "DeserializeObject str:{0} ,error", str);
	        }
	        // Reached on any failure: null for reference types, zero for value types.
	        return default(T);
	    }
	
        public static byte[] SerializeObject(object jsonObject) {
            try {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string str = serializer.Serialize(jsonObject);
                if (str != null)
                {
                    return System.Text.Encoding.UTF8.GetBytes(str);
                }
            } catch (Exception e) {
                Logger.Instance.Error("JsonSerializer", e, "SerializeObject error");
            }
	        return null;
	    }
	}
}
