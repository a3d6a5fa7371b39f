/*
 * Registers the command classes with ConsoleAppFramework, then runs the auto-updater on the
 * arguments before the command itself is dispatched.
 */
using ConsoleAppFramework;
using QuaveLio.Cli.Commands;
using QuaveLio.Cli.Updates;

var app = ConsoleApp.Create();
app.Add<SetupCommands>();
app.Add<AuthCommands>();
app.Add<VersionCommands>();
app.Add<UpdateCommands>();
app.Add<SkillCommands>();
app.Add<PipelineCommands>();
app.Add<PortfolioCommands>();

await AutoUpdater.RunAsync(args, CancellationToken.None);
await app.RunAsync(args);
