using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// An object's public state as indented JSON, for traces; text and numbers as they are.
    /// </summary>
    public static class ObjectDebugFormatter
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (sender, e) => e.ErrorContext.Handled = true
        };

        public static string ToDebugString(this object value)
        {
            switch (value)
            {
                case null:
                    return "(null)";
                case string text:
                    return text;
                // Primitive numbers and enums print as plain values. Everything else becomes JSON.
                case IFormattable formattable when value.GetType().IsPrimitive || value is Enum:
                    return formattable.ToString();
                default:
                    return JsonConvert.SerializeObject(value, Settings);
            }
        }
    }
}
