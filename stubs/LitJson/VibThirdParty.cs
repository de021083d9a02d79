// Replacement for the LitJson library, written from its callers in 001_Assets: the product's vib library carried a
// copy of LitJson under vib.ThirdParty.Json.LitJson (as the AWS SDK carries one under ThirdParty.Json.LitJson);
// the callers there map records to and from JSON text, which this replacement's JsonMapper does.
namespace vib.ThirdParty.Json.LitJson
{
    public static class JsonMapper
    {
        public static string ToJson(object obj)
        {
            return global::LitJson.JsonMapper.ToJson(obj);
        }

        public static T ToObject<T>(string json)
        {
            return global::LitJson.JsonMapper.ToObject<T>(json);
        }
    }
}
