using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrovik.Services
{
    /// <summary>
    /// 接口在无数据时会把 data 返回为空数组 []，此转换器将其读为 null，其余情况按 T 反序列化
    /// </summary>
    public class EmptyArrayToNullConverter<T> : JsonConverter where T : class
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null || (token.Type == JTokenType.Array && !token.HasValues))
            {
                return null;
            }
            return token.ToObject<T>(serializer);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
