using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>Parsed agent reply: the conversational part plus what the turn changed.</summary>
    public class VoiceCoachReply
    {
        public Guid ConversationID { get; set; }

        /// <summary>What the coach said, free of the machine section.</summary>
        public string Text { get; set; } = "";

        /// <summary>Verdicts on cited patterns.</summary>
        public List<VoicePatternFeedback> PatternFeedback { get; set; } = new();

        /// <summary>Statements the user confirmed, ready to go to the amendment endpoint as-is.</summary>
        public List<string> ProposedUpdates { get; set; } = new();

        /// <summary>The turn carried a parseable machine section (an empty array still counts: "nothing this turn").</summary>
        public bool HasFeedback { get; set; }

        public string Model { get; set; } = "";
        public string Error { get; set; }
    }

    /// <summary>
    /// Runs the voice-coach agent over a rewrite under discussion. Conversations resume by ID;
    /// nothing is written to the DB per turn.
    /// </summary>
    public class VoiceCoachRunner
    {
        /// <summary>Default first message of a conversation.</summary>
        public const string FirstMessage = "Compare my edit with your rewrite.";

        private const string AgentCode = "voice-coach";

        private readonly IAgentsAPIClient _agents;
        private readonly IErrorLogger _errorLogger;

        public VoiceCoachRunner(IAgentsAPIClient agents, IErrorLogger errorLogger)
        {
            _agents = agents;
            _errorLogger = errorLogger;
        }

        /// <summary>
        /// The returned ConversationID is the one from the agent's response, not the one passed in.
        /// Send it back on the next turn to resume.
        /// </summary>
        public async Task<VoiceCoachReply> Send(VoiceCoachContext context, string message, Guid? conversationID,
            CancellationToken ct = default)
        {
            // A blank message never reaches the agent. The passed-in conversation ID is echoed
            // back so the session can carry on.
            if (string.IsNullOrWhiteSpace(message))
                return new VoiceCoachReply { ConversationID = conversationID ?? Guid.Empty, Error = "Write a message first." };

            try
            {
                var response = await _agents.Chat(
                    agentCode: AgentCode,
                    message: message.Trim(),
                    conversationID: conversationID,
                    surfaceType: AgentCode,
                    source: "ourcrm-voice-coach",
                    systemContext: BuildSystemContext(context),
                    ct: ct);
                var parsed = Parse(response.Reply);
                parsed.ConversationID = response.ConversationID;
                parsed.Model = response.Model;
                return parsed;
            }
            catch (Exception ex) when
                (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                _errorLogger.AddToErrorLog(ex,
                    $"VoiceCoachRunner: turn failed for voice profile {context.Profile.OwnerName}");
                return new VoiceCoachReply
                {
                    ConversationID = conversationID ?? Guid.Empty,
                    Error = "The voice coach couldn't be reached just now. Try again in a moment."
                };
            }
        }

        /// <summary>
        /// System context for the rewrite under discussion: the original, the AI rewrite and the
        /// user's edit, the patterns the rewrite applied, and the voice profile.
        /// </summary>
        public static string BuildSystemContext(VoiceCoachContext context)
        {
            var payload = new JsonObject
            {
                ["voiceName"] = context.Profile.OwnerName,
                ["original"] = context.Original,
                ["aiRewrite"] = context.AIRewrite,
                ["userEdit"] = context.UserEdit,
                // The citation contract's first half: the codes this rewrite applied, each with its note.
                ["applied"] = JsonSerializer.SerializeToNode(context.Applied),
                ["profile"] = VoiceProfilePayload.Build(context.Profile)
            };
            return "## Rewrite under discussion\n" + payload.ToJsonString();
        }

        /// <summary>"text\n\n```voice-feedback\n{...}\n```" → parts. Unparseable or malformed machine sections are ignored.</summary>
        public static VoiceCoachReply Parse(string reply)
        {
            var raw = reply ?? "";
            var match = FeedbackBlockRx.Match(raw);
            // With no machine section, the whole reply is conversation and HasFeedback stays
            // false.
            if (!match.Success) return new VoiceCoachReply { Text = raw.Trim() };

            // Every feedback block is stripped from the shown text, though only the first one is
            // parsed.
            var result = new VoiceCoachReply { Text = FeedbackBlockRx.Replace(raw, "").Trim() };
            // The block may carry stray text around the JSON. TryParseObject keeps only the brace
            // span.
            using var doc = AgentJsonReply.TryParseObject(match.Groups["json"].Value);
            // An unparseable block is still removed from the text, but HasFeedback stays false.
            if (doc == null) return result;
            var root = doc.RootElement;

            if (root.TryGetProperty("patternFeedback", out var feedbackArray)
                && feedbackArray.ValueKind == JsonValueKind.Array)
                foreach (var item in feedbackArray.EnumerateArray())
                {
                    // One malformed entry (a verdict from an older prompt, a wrong shape) must not
                    // mask the valid ones: skip it, keep the turn's loop open.
                    try
                    {
                        var feedback = item.Deserialize<VoicePatternFeedback>();
                        // An entry is kept only with a list, an ID and one of the two verdicts,
                        // matched exactly and case-sensitively. A JSON null entry deserializes to
                        // null and fails this pattern too.
                        if (feedback is { List.Length: > 0, ID.Length: > 0 }
                            && feedback.Verdict is VoicePatternFeedback.Working or VoicePatternFeedback.NotWorking)
                            result.PatternFeedback.Add(feedback);
                    }
                    catch (JsonException) { }
                }

            // Only non-blank strings are kept, trimmed. Duplicates and order are preserved.
            if (root.TryGetProperty("proposedUpdates", out var updatesArray)
                && updatesArray.ValueKind == JsonValueKind.Array)
                result.ProposedUpdates = [.. updatesArray.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!.Trim())
                    .Where(s => s.Length > 0)];

            // Set once the block parsed, even when both arrays are missing or empty.
            result.HasFeedback = true;
            return result;
        }

        /// <summary>
        /// Lazy match up to the first closing fence. A block cut off before its fence still matches
        /// through the end of the reply.
        /// </summary>
        private static readonly Regex FeedbackBlockRx = new(@"```voice-feedback\s*(?<json>.*?)(?:```|$)",
            RegexOptions.Singleline | RegexOptions.Compiled);
    }

    /// <summary>The Voice Coach tab's conversation: turns for display, session handle for resuming.</summary>
    public class VoiceCoachSession
    {
        public List<VoiceCoachTurn> Turns { get; set; } = [];
        public Guid? ConversationID { get; set; }
        public string Model { get; set; }

        /// <summary>Feedback the coach has accumulated so far.</summary>
        public List<VoicePatternFeedback> PatternFeedback { get; set; } = [];

        /// <summary>Updates the coach proposed, in the order they were first proposed.</summary>
        public List<string> ProposedUpdates { get; set; } = [];

        /// <summary>Updates already sent to the amendment endpoint.</summary>
        public List<string> SentUpdates { get; set; } = [];
    }

    public class VoiceCoachTurn
    {
        public bool FromUser { get; set; }
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// A voice pattern, resolved: enough to display the card it is (label), to show you the
    /// rule's words (FullText), and to find that card again (ElementID, the scroll anchor: a
    /// voice-section-… anchor for List = "section", voice-rule-{list}-{id} for a rule item).
    /// </summary>
    public class VoicePatternRef
    {
        public string List { get; set; } = "";
        public string ID { get; set; } = "";
        public string Label { get; set; } = "";
        public string FullText { get; set; } = "";
        public string ElementID { get; set; } = "";
        /// <summary>
        /// Ordinal and case-sensitive. Resolve always stores the lowercase constant for sections,
        /// so resolved section refs always report true.
        /// </summary>
        public bool IsSection => List == VoicePatternCatalog.SectionList;
    }

    /// <summary>
    /// The agent's verdict on one cited pattern, in the shape of the coach's machine section
    /// (camelCase JSON): these property names are the contract with the voice-coach agent.
    /// </summary>
    public class VoicePatternFeedback
    {
        /// <summary>
        /// Parse compares verdicts against these exact strings. Any other value drops the entry.
        /// </summary>
        public const string Working = "working";
        public const string NotWorking = "not_working";

        [System.Text.Json.Serialization.JsonPropertyName("list")]
        public string List { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string ID { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("verdict")]
        public string Verdict { get; set; } = "";

        /// <summary>Optional explanation alongside the verdict.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("note")]
        public string Note { get; set; } = "";
    }
}
