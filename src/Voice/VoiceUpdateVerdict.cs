/*
 * Enumerates three possible verdicts for a voice update: approved, conflict or rejected.
 */
namespace TELTATRO.CRM.Infrastructure.Voice;

public enum VoiceUpdateVerdict
{
    Approved,
    Conflict,
    Rejected
}
