/*
 * Applies an already-reviewed freehand update to a stored voice profile and records it in the
 * Refinement Queue. Apply refuses reviews that carry nothing to apply. It checks the stored
 * version against the version the review was made on, applies the edits in memory through
 * VoiceProfileEdits, and saves them conditionally on that same version. After a save it adds an
 * "Applied" audit row whose evidence comes from BuildEvidence.
 */
using System.Text;
using System.Threading.Tasks;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// Applies a reviewed freehand update: the reviewed edits to the profile, a new profile
    /// version, and an applied Refinement Queue audit row.
    /// </summary>
    public class VoiceProfileAmendmentCommands
    {
        /// <summary>Refinement Queue source for updates the owner typed themselves (not distiller, not manual review).</summary>
        public const string ManualSource = "manual";

        private const string ChangedSinceReviewMessage =
            "The profile changed since this update was checked. Check it again.";

        private readonly VoiceProfileRepository _repo;

        public VoiceProfileAmendmentCommands(VoiceProfileRepository repo)
        {
            _repo = repo;
        }

        public async Task<VoiceAmendmentResult> Apply(int profileID, string submittedUpdate, VoiceUpdateReview review)
        {
            // A Conflict verdict still passes this check: the user may force it through, and
            // BuildEvidence then records what it clashed with.
            if (review.Error != null || review.Verdict == VoiceUpdateVerdict.Rejected || review.Edits.Count == 0)
                return new VoiceAmendmentResult { Error = "This update has nothing to apply." };

            var profile = await _repo.GetByIdAsync(profileID);
            if (profile == null) return new VoiceAmendmentResult { Error = "Voice profile not found." };
            // The edits' anchors and rule IDs were checked against a given version, so applying
            // them to a newer profile could misplace them; the user must re-check.
            if (profile.Version != review.ProfileVersion)
                return new VoiceAmendmentResult { Error = ChangedSinceReviewMessage };

            var result = VoiceProfileEdits.Apply(profile, review.Edits);
            if (result.Error != null) return new VoiceAmendmentResult { Error = result.Error };

            profile.Content = result.Content;
            profile.CorePatterns = result.CorePatterns;
            profile.AntiPatterns = result.AntiPatterns;
            profile.StyleRules = result.StyleRules;
            // Saving is conditional on the reviewed version as well; a false result means another
            // write got in after the read above, so the same re-check message is returned.
            if (!await _repo.UpdateContentAndRules(profile, review.ProfileVersion))
                return new VoiceAmendmentResult { Error = ChangedSinceReviewMessage };

            var refinementID = await _repo.AddRefinementAsync(new VoiceRefinementRecord
            {
                VoiceProfileId = profile.Id,
                Source = ManualSource,
                ProposedChange = string.IsNullOrWhiteSpace(review.Summary) ? submittedUpdate.Trim() : review.Summary,
                Evidence = BuildEvidence(submittedUpdate, review),
                Confidence = 1.0,
                Status = "Applied"
            });
            await _repo.UpdateRefinementStatusAsync(refinementID, "Applied");

            // The reported version is the reviewed version plus one, matching a single successful
            // save.
            return new VoiceAmendmentResult { NewVersion = review.ProfileVersion + 1 };
        }

        /// <summary>The submitted text, plus the user's own conflict judgments (with the reviewer's reasons) when they forced an update through.</summary>
        public static string BuildEvidence(string submittedUpdate, VoiceUpdateReview review)
        {
            var sb = new StringBuilder("Submitted update: " + submittedUpdate.Trim());
            // Conflict lines are added only for a Conflict verdict with at least one conflict,
            // e.g. "Applied despite conflicts with:\n- \"Keep it short\" — contradicts the new
            // rule".
            if (review.Verdict == VoiceUpdateVerdict.Conflict && review.Conflicts.Count > 0)
            {
                sb.Append("\n\nApplied despite conflicts with:");
                foreach (var conflict in review.Conflicts)
                    sb.Append($"\n- \"{conflict.ExistingText}\" — {conflict.Reason}");
            }
            return sb.ToString();
        }
    }
}
