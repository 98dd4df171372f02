/*
 * Shows that ModelDisplayName.For matches a lineup code regardless of case, passes an unknown code
 * through unchanged and turns blank input into empty text.
 */
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class ModelDisplayNameTests
{
	[Fact]
	public void For_names_a_lineup_code_and_passes_any_other_through()
	{
		Assert.Equal("Claude Sonnet 4.5", ModelDisplayName.For("CLAUDE-SONNET-4-5"));
		Assert.Equal("some-other-model", ModelDisplayName.For("some-other-model"));
		Assert.Equal("", ModelDisplayName.For("  "));
	}
}
