// Does the caller's and the host's part: registers the app with the Omaha stand-in, builds the service as
// the caller's container does, and runs one command. Each state goes to standard output, the log to standard error.
using Google.Hpe.Service.Launch;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.OmahaUpdate;
using Omaha;

var options = new Dictionary<string, string>
{
    ["--app-id"] = "{omaha-update-example}",
    ["--product"] = "OmahaUpdate Example",
    ["--installed"] = "1.0",
    ["--served"] = "1.1",
};
var command = new List<string>();
bool isTest = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--test")
        isTest = true;
    else if (options.ContainsKey(args[i]) && i + 1 < args.Length)
        options[args[i]] = args[++i];
    else
        command.Add(args[i]);
}

OmahaService.RegisterApp(options["--app-id"], options["--product"], options["--installed"], options["--served"]);
var environment = new ExampleEnvironment(options["--app-id"], options["--product"]);
var launchArgs = new LaunchArgs { IsTest = isTest };
IOmahaUpdateService CreateService() =>
    IOmahaUpdateServiceProvider.OmahaUpdateServiceFactoryModule.CreateOmahaUpdateService(environment, launchArgs);
InstallVariant Variant(int index) => index < command.Count
    ? (InstallVariant) Enum.Parse(typeof(InstallVariant), command[index], ignoreCase: true)
    : InstallVariant.Unspecified;

switch (command.FirstOrDefault())
{
    case "check":
        await Print("", OmahaCommandIntent.ForCheck(Variant(1)).Start(CreateService(), default));
        break;
    case "update" when command.Count > 1:
        var update = Print("", OmahaCommandIntent.ForUpdate(command[1], Variant(2)).Start(CreateService(), default));
        // Once the update runs, a second service observes it, as another client would. Its polls come half a
        // second after the first service's: Mono's registry loses a key that is open for reading in one thread
        // when another thread closes the same key.
        await Task.Delay(1500);
        await Task.WhenAll(update, Print("observer: ", CreateService().ObserveExistingUpdateAsync(Variant(2), default)));
        break;
    case "observe":
        await Print("", CreateService().ObserveExistingUpdateAsync(Variant(1), default));
        break;
    case "auto-update" when command.Count > 1 && command[1] is "on" or "off":
        Console.WriteLine($"Exit code: {await CreateService().EnableAutoUpdateAsync(command[1] == "on")}");
        break;
    default:
        Console.Error.WriteLine("usage: check [variant] | update <version> [variant] | observe [variant] | auto-update on|off");
        Console.Error.WriteLine("options: --app-id <id> --product <name> --installed <version> --served <version> --test");
        return 1;
}
return 0;

static async Task Print(string prefix, IAsyncEnumerable<OmahaUpdateState> states)
{
    await foreach (var state in states)
        Console.WriteLine(prefix + state);
}

sealed class ExampleEnvironment : IBattlestarEnvironment
{
    public ExampleEnvironment(string omahaAppId, string productName)
    {
        OmahaAppId = omahaAppId;
        ProductName = productName;
    }

    public string OmahaAppId { get; }

    public string ProductName { get; }
}
