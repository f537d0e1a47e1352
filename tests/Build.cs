/*
 * Runs the whole host in-process for the tests and reads what it recorded. The static constructor
 * climbs to the first folder that holds stubs and makes it the working directory, so relative
 * input paths resolve. The helpers read Backend.Current, which each Main call replaces, so they
 * see only the latest run; this process-wide state, like Console, is why parallel tests are turned
 * off.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Bee.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the host on the example input with some values changed and reads the recorded actions.
static class Build
{
    static Build()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root);
        Directory.SetCurrentDirectory(root);
    }

    public static string NewFolder(params string[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.WriteAllText(Path.Combine(folder, file), file);
        }
        return folder;
    }

    // Each change is "[Section.]Field" (PlayerBuildConfig by default) and its value; returns what the host printed on standard error.
    public static string Run(params (string Path, JsonNode Value)[] changes)
    {
        var input = JsonNode.Parse(File.ReadAllText("stubs/example/player.json"));
        foreach (var (path, value) in changes)
        {
            // "StagingArea" becomes "PlayerBuildConfig.StagingArea", while
            // "MacPlayerBuildConfig.ServerPlayer" keeps its own last two parts. A missing section
            // is created, and the value is cloned because a JsonNode can have only one parent.
            var parts = ("PlayerBuildConfig." + path).Split('.')[^2..];
            (input[parts[0]] ??= new JsonObject())[parts[1]] = value?.DeepClone();
        }
        var file = Path.Combine(NewFolder(), "input.json");
        File.WriteAllText(file, input.ToJsonString());
        var error = new StringWriter();
        Console.SetOut(TextWriter.Null);
        Console.SetError(error);
        Program.Main(new[] {file});
        return error.ToString();
    }

    public static BackendAction[] Actions(string name) => Backend.Current.Actions.Where(a => a.Name == name).ToArray();
    /// <summary>
    /// Matching is by path suffix; the result is null when no output matches and an exception when
    /// more than one does.
    /// </summary>
    public static BackendAction Writing(string output) => Backend.Current.Actions.SingleOrDefault(a => a.Outputs.Any(o => o.EndsWith(output)));
    public static bool Signs(string path) => Actions("CodeSign").Any(a => a.CommandLine.EndsWith($"\"{path}\""));
}
