// The caller's part: creates the repository and runners, hands in the agents client and the error
// logger, and runs a rewrite, a reviewed update and the voice print for one owner's profile.
// Usage: dotnet run --project example -- OWNER TEXT UPDATE
using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;

if (args.Length != 3)
{
	Console.Error.WriteLine("Usage: dotnet run --project example -- OWNER TEXT UPDATE");
	return 2;
}
var (owner, text, update) = (args[0], args[1], args[2]);
var connectionString = Environment.GetEnvironmentVariable("CRM_MARIADB") ?? "Server=localhost;Port=3306;Database=crm;User ID=crm;Password=crm";
var agents = new StandInAgentsClient();
var errorLogger = new StandardErrorLogger();

DatabaseConfigurator.Configure();
var repository = new VoiceProfileRepository(connectionString);
await repository.EnsureTablesAsync();

var profile = await repository.GetByOwnerAsync(owner);
if (profile == null)
{
	var id = await repository.CreateAsync(new VoiceProfileRecord
	{
		OwnerName = owner,
		Content = $"# {owner}\n\n## Openings\nStart with the point.\n\n## Closings\nEnd with a question.\n",
		StyleRules = """[{"id": "style_1", "rule": "Short sentences."}]"""
	});
	profile = (await repository.GetByIdAsync(id))!;
}

var rewrite = await new VoiceRewriteRunner(agents, errorLogger).Rewrite(profile, text);
Console.WriteLine(rewrite.Error ?? "Rewrite: " + rewrite.Rewrite);
foreach (var use in rewrite.Applied)
	Console.WriteLine("  applied: " + (VoicePatternCatalog.Resolve(profile, use.List, use.ID)?.Label ?? use.ID));

var review = await new VoiceUpdateReviewRunner(agents, errorLogger).Review(profile, update);
var amendment = await new VoiceProfileAmendmentCommands(repository).Apply(profile.Id, update, review);
Console.WriteLine(amendment.Error ?? $"Update applied: version {amendment.NewVersion}");

profile = (await repository.GetByIdAsync(profile.Id))!;
Console.WriteLine();
Console.WriteLine(VoicePrintDocument.FileName(profile));
Console.WriteLine(VoicePrintDocument.Build(profile));
return 0;
