using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenStepsCapture.Capture
{
    public static class OutputWriter
    {
        // Enums such as ResultStatus are written by name in camelCase: "ok", "error", "cancelled".
        private static readonly JsonSerializerOptions Options = new()
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };

        /// <summary>
        /// Writes the result as JSON to the file the host named, or to standard output without one.
        /// </summary>
        public static void WriteJSON(object result, string? path)
        {
            var json = JsonSerializer.Serialize(result, result.GetType(), Options);
            if (string.IsNullOrEmpty(path))
            {
                Console.WriteLine(json);
                return;
            }

            File.WriteAllText(path, json);
        }
    }
}
