using System.Text.Json;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// Pulls a JSON object out of an agent reply: text before the first '{' and after the last '}'
    /// is dropped, then the span is parsed. Null when there's no parseable object, so a caller
    /// can treat "no machine section" and "unparseable machine section" as the same fail-safe.
    /// </summary>
    public static class AgentJsonReply
    {
        public static JsonDocument TryParseObject(string reply)
        {
            if (string.IsNullOrEmpty(reply)) return null;
            var start = reply.IndexOf('{');
            var end = reply.LastIndexOf('}');
            // No '{', or a '}' only before the first '{' (as in "} {"), means there is nothing to
            // parse.
            if (start < 0 || end <= start) return null;
            try
            {
                // The caller owns the returned document and must dispose it.
                var doc = JsonDocument.Parse(reply[start..(end + 1)]);
                if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
                doc.Dispose();
                return null;
            }
            catch (JsonException)
            {
                // Prose with stray braces around non-JSON text also lands here as null.
                return null;
            }
        }
    }
}
